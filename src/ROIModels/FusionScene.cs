/*
 * Holds one displayed view: a list of scene objects (the image plus overlays such as threshold
 * ROIs) and the view state they all read, which is viewport size, pan translation, zoom scale,
 * rotation, invert, hide-ROI, window width/level and DICOM info. Objects join through
 * CreateSceneObj, which sets their Parent and, for an image, seeds window values and DICOM info
 * from it. Each Do* method first changes the scene state and then forwards to the matching method
 * on the objects. GetHitPoint maps view points back into ROI coordinates. Clone copies the state
 * and re-parents cloned objects.
 */
using Dicom;
using MelveVanRenderer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using ViewerControlLayout.ROIModels;

namespace ViewerControlLayout.ROIModels
{
    public class FusionScene : ICloneable
    {
        /// <summary>
        /// A new scene starts with no objects, a fresh DicomInfo, scale 1 and zero translation.
        /// </summary>
        public FusionScene(Size viewPort)
        {
            sceneObjList = new List<FusionSceneObj>();
            this.Size = viewPort;
            DicomInfo = new DicomInfo();
        }

        /// <summary>
        /// The args go straight to Activator.CreateInstance, so they must match a constructor of T.
        /// For an image, the first argument must be a DicomDataset or a DicomFile.
        /// </summary>
        public T CreateSceneObj<T>(params object[] args) where T : FusionSceneObj
        {
            T sceneObj = (T)Activator.CreateInstance(typeof(T), args);
            sceneObj.Parent = this;
            this.SceneObjList.Add(sceneObj);

            // Each new image replaces the scene's window level and width with its own defaults,
            // even if the user had changed them.
            if (sceneObj is FusionSceneImg)
            {
                this.WindowLevel = (sceneObj as FusionSceneImg).wlDefault;
                this.WindowWidth = (sceneObj as FusionSceneImg).wwDefault;

                DicomDataset dicomDataSet = null;
                if (args.First() is DicomDataset)
                {
                    dicomDataSet = args.First() as DicomDataset;
                }
                else
                {
                    dicomDataSet = (args.First() as DicomFile).Dataset;
                }
                DicomInfo.LoadFrom(dicomDataSet);
            }
            return sceneObj;
        }

        /// <summary>
        /// Only the first image in list order is removed; DicomInfo is left unchanged. With no
        /// image the list stays as it is and null is returned.
        /// </summary>
        public FusionSceneImg PopFrontSceneImg()
        {
            var sceneImg = this.GetSceneImage();
            if (sceneImg != null)
                sceneObjList.Remove(sceneImg);
            return sceneImg;
        }

        public bool PushFrontSceneImg(FusionSceneImg pFusionSceneImg)
        {
            if (pFusionSceneImg == null)
                return false;
            else
            {
                // GetSceneImage returns the first image in the list, so the image pushed here
                // becomes the active one; the scene takes its DICOM info as CreateSceneObj does.
                sceneObjList.Insert(0, pFusionSceneImg);
                DicomInfo.LoadFrom(pFusionSceneImg.DicomDataSet);
                return true;
            }
        }


        /// <summary>
        /// Needs an image in the scene. It stores the new pixels in the image's dataset, then
        /// rebuilds the displayed image with the scene's current window width and level.
        /// </summary>
        public void ResetMprImage(MprPixelData pixelData)
        {
            FusionSceneImg mprObject = this.GetSceneImage();
            mprObject.DicomDataSet.AddOrUpdate(DicomTag.PixelData, pixelData.Data);
            mprObject.UpdateImageSource(pixelData, WindowWidth, WindowLevel);
        }

        public void DisplayImageSource(BitmapSource src)
        {
            FusionSceneImg mprObject = this.GetSceneImage();
            // With no image in the scene this call does nothing.
            mprObject?.UpdateImageSource(src);
        }

        public void UpdateDataSet(ushort samplePerPixel, ushort pixelRepresentation, byte[] imageData, int width, int height)
        {
            // First() throws InvalidOperationException when the scene holds no image.
            FusionSceneImg mprObject = sceneObjList.OfType<FusionSceneImg>().First();
            DicomDataset dataset = mprObject.DicomDataSet;
            // Width and height are cast to ushort, so in the default unchecked context a value
            // above 65535 wraps (70000 becomes 4464).
            dataset.AddOrUpdate(DicomTag.Columns, (ushort)width);
            dataset.AddOrUpdate(DicomTag.Rows, (ushort)height);
            dataset.AddOrUpdate(DicomTag.PixelRepresentation, pixelRepresentation);
            dataset.AddOrUpdate(DicomTag.SamplesPerPixel, samplePerPixel);
            dataset.AddOrUpdate(DicomTag.PixelData, imageData);
        }

        /// <summary>
        /// The ratio of the image's fitted width in the new and old viewports rescales everything.
        /// For example, fitted widths 400 then 600 give 1.5, so a translation of (10,-4) becomes
        /// (15,-6).
        /// </summary>
        public void UpdateViewPort(Size newViewPort)
        {
            if (newViewPort == Size)
                return;

            var imageObj = GetSceneImage();
            var oldImageSize = imageObj.CalculateImageSize(Size);
            var newImageSize = imageObj.CalculateImageSize(newViewPort);
            double scaleDelta = newImageSize.Width / oldImageSize.Width;

            Translation *= scaleDelta;
            foreach (var sceneObj in SceneObjList)
            {
                if (!(sceneObj is FusionSceneImg))
                {
                    // Size still holds the old viewport here, so each object gets both the old and
                    // the new size. Size must only be updated after the loop.
                    sceneObj.LayoutChanged(scaleDelta, Size, newViewPort);
                    if (sceneObj is FusionSceneThreshold)
                    {
                        (sceneObj as FusionSceneThreshold).RefreshStatisticInformation();
                    }
                }
            }
            Size = newViewPort;
        }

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

        private bool isRotation = false;

        public bool IsRotation
        {
            get { return isRotation; }
            set { isRotation = value; }
        }

        private int imageRotationAngle = 0;

        public int ImageRotationAngle
        {
            get { return imageRotationAngle; }
            set { imageRotationAngle = value; }
        }


        private int rotateAngle;

        public int RotateAngle
        {
            get { return rotateAngle; }
            set { rotateAngle = value; }
        }

        private bool isInvertFlag = false;
        public bool IsInvertFlag
        {
            get { return isInvertFlag; }
            set { isInvertFlag = value; }
        }

        private bool isHideROI = false;

        public bool IsHideROI
        {
            get { return isHideROI; }
            set { isHideROI = value; }
        }

        /// <summary>
        /// Zoom is about the viewport centre. With Size 800x600, Scale 2, zero Translation and
        /// point (500,200): the viewport position is (100,100), dividing by the scale gives
        /// (50,50), and mapping back to the canvas gives (450,250).
        /// </summary>
        public Point GetHitPoint(Point pointFromView)
        {
            Vector viewPortPosition = ToViewPortPosition(new Vector(pointFromView.X, pointFromView.Y));
            Vector roiPositionCal = viewPortPosition / Scale;
            Vector canvasPosition = ToCanvasPosition(roiPositionCal);
            Vector roiHitPosition = canvasPosition - Translation;
            return new Point(roiHitPosition.X, roiHitPosition.Y);
        }


        /// <summary>
        /// The y axis is flipped and then shifted by half the viewport. Vector is a struct, so
        /// changing src does not touch the caller's value.
        /// </summary>
        public Vector ToViewPortPosition(Vector src, Size viewPort)
        {
            src.Y = -src.Y;
            return new Vector(src.X - viewPort.Width * 0.5, src.Y + viewPort.Height * 0.5);
        }

        public Vector ToViewPortPosition(Vector src)
        {
            src.Y = -src.Y;
            return new Vector(src.X - Size.Width * 0.5, src.Y + Size.Height * 0.5);
        }

        /// <summary>
        /// This flips y again and adds half the viewport to both axes. Applied after
        /// ToViewPortPosition with the same size, it gives back the original point.
        /// </summary>
        public Vector ToCanvasPosition(Vector src, Size viewPort)
        {
            src.Y = -src.Y;
            return new Vector(src.X + viewPort.Width * 0.5, src.Y + viewPort.Height * 0.5);
        }

        public Vector ToCanvasPosition(Vector src)
        {
            src.Y = -src.Y;
            return new Vector(src.X + Size.Width * 0.5, src.Y + Size.Height * 0.5);
        }

        //逻辑位置相对于旋转和翻转相对所做的逻辑位置转化
        public Vector ToRotatePosition(Vector src, bool isRotation, int rotateAngle)
        {
            // When isRotation is false the angle is multiplied by zero, so the result is the
            // identity. Otherwise this is a rotation by rotateAngle degrees, e.g. 90 maps (1,0) to
            // about (0,-1).
            int isRotationValue = 0;
            if (isRotation)
            {
                isRotationValue = 1;
            }
            double relativeX = 0d;
            double relativeY = 0d;
            relativeX = src.X * Math.Cos(isRotationValue * rotateAngle * Math.PI / 180) + src.Y * Math.Sin(isRotationValue * rotateAngle * Math.PI / 180);
            relativeY = -src.X * Math.Sin(isRotationValue * rotateAngle * Math.PI / 180) + src.Y * Math.Cos(isRotationValue * rotateAngle * Math.PI / 180);
            return new Vector(relativeX, relativeY);
        }

        /// <summary>
        /// Set from image defaults in CreateSceneObj and used by ResetMprImage when it redraws.
        /// </summary>
        public double WindowWidth = 0;
        public double WindowLevel = 0;

        public void DoPan(Vector delta)
        {
            // Dividing by the scale turns screen pixels into canvas units: a drag of (20,0) at
            // scale 2 moves the translation by 10. MoveBy takes no arguments, so the objects must
            // read the new state from their Parent.
            translation += delta / scale;
            foreach (var sceneObj in sceneObjList)
            {
                sceneObj.MoveBy();
            }
        }

        public void DoScale(double delta)
        {
            double oldScale = scale;
            // The zoom multiplies and is then clamped to [0.5, 15]. Scale 10 with delta 2 gives
            // 15, not 20. Objects get the old scale to compare with the new one, which can be
            // equal once the clamp is hit.
            scale *= delta;

            if (scale < 0.5)
            {
                scale = 0.5;
            }
            if (scale > 15)
            {
                scale = 15;
            }

            foreach(var sceneObj in sceneObjList)
            {
                sceneObj.ScaleBy(oldScale);
            }
        }

        public void DoScaleEnd()
        {
            // Threshold statistics are refreshed once when a zoom ends rather than on every step.
            UpdateROIModels();
        }

        public void UpdateROIModels()
        {
            IEnumerable<FusionSceneObj> sceneObjThresholds = sceneObjList.Where(x => x is FusionSceneThreshold);
            if (sceneObjThresholds != null)
            {
                foreach (var sceneObj in sceneObjThresholds)
                {
                    (sceneObj as FusionSceneThreshold).RefreshStatisticInformation();
                }
            }
        }

        public void ApplyWWWL(double ww, double wl)
        {
        }

        public void DoRotate(bool rotateFlag, int rotateAngle)
        {
            // The flag and angle are always stored, but the accumulated angle and the objects
            // change only when rotateFlag is true.
            IsRotation = rotateFlag;
            RotateAngle = rotateAngle;

            if (IsRotation)
            {
                // The C# % operator keeps the sign, so 0 + (-90) gives -90. The next line adds 360
                // to get 270, keeping the angle in [0, 360).
                ImageRotationAngle = (ImageRotationAngle + rotateAngle) % 360;
                ImageRotationAngle = ImageRotationAngle < 0 ? ImageRotationAngle + 360 : ImageRotationAngle;
                foreach (var sceneObj in sceneObjList)
                {
                    sceneObj.RotateBy(IsRotation);
                }
            }
        }

        public void DoInvert()
        {
            // This does not toggle IsInvertFlag; callers set the flag first, and only the first
            // image receives it.
            var sceneImage = this.SceneObjList.OfType<FusionSceneImg>().FirstOrDefault();
            if (sceneImage != null)
                sceneImage.InvertBy(IsInvertFlag);
        }

        public void DoRemove()
        {
            // Entries are visited from the last down to index 1, so the first entry is never
            // passed to RemoveBy. A scene with one or no entries is left untouched.
            if (SceneObjList.Count() > 1)
            {
                for (int i = SceneObjList.Count() - 1; i > 0; i--)
                    SceneObjList[i].RemoveBy();
            }
        }

        public void DoReset()
        {
            // Only the accumulated rotation is cleared here; scale and translation are not reset
            // by this method. The loop covers every entry, including index 0.
            ImageRotationAngle = 0;
            for (int i = SceneObjList.Count()-1; i >= 0; i--)
                SceneObjList[i].ResetBy();
        }

        public void DoHideROI()
        {
            // The flag is toggled before being passed on, so the objects receive the new state.
            // Image objects are skipped.
            IsHideROI = !IsHideROI;
            foreach (var sceneObj in sceneObjList)
            {
                if (!(sceneObj is FusionSceneImg))
                {
                    sceneObj.HideROI(IsHideROI);
                }
            }

        }

        private int smoothOrSharperFlag = 0;

        public int SmoothOrSharperFlag
        {
            get { return smoothOrSharperFlag; }
            set 
            {
                // Values outside -3..3 are ignored without error, and the previous level is kept.
                if (value >= -3 && value <= 3)
                {
                    smoothOrSharperFlag = value;
                }
            }
        }

        public void DoSmoothOrSharper()
        {
            var sceneImage = this.SceneObjList.OfType<FusionSceneImg>().FirstOrDefault();
            // Only the first image gets the filter level; with no image nothing happens.
            if (sceneImage != null)
                sceneImage.SmoothOrSharperBy(SmoothOrSharperFlag);
        }

        public IList<FusionSceneObj> SceneObjList
        {
            get { return sceneObjList; }
        }

        /// <summary>
        /// SceneObjList returns this same list, so callers that add to it bypass CreateSceneObj's
        /// Parent and DICOM setup.
        /// </summary>
        IList<FusionSceneObj> sceneObjList;

        public Size Size
        {
            get;
            private set;
        }

        public DicomInfo DicomInfo
        {
            get;
            private set;
        }

        private Vector translation = new Vector(0, 0);
        public Vector DeltaTranslation = new Vector(0, 0);
        /// <summary>
        /// Clone does not copy RoiSrcOffset or RoiSrcScale, so a clone starts with their defaults.
        /// </summary>
        public Vector RoiSrcOffset { get; set; } = new Vector(0, 0);

        private double scale = 1.0;
        public double DeltaScale = 1.0;
        public Vector RoiSrcScale { get; set; } = new Vector(1, 1);

        public double CenterX { get; set; }
        public double CenterY { get; set; }

        public object Clone()
        {
            var newScene = new FusionScene(this.Size);
            // DicomInfo is cloned rather than shared. SmoothOrSharperFlag and the RoiSrc values
            // are not copied.
            newScene.DicomInfo = (DicomInfo)this.DicomInfo.Clone();
            newScene.CenterX = this.CenterX;
            newScene.CenterY = this.CenterY;
            newScene.IsRotation = this.IsRotation;
            newScene.Scale = this.Scale;
            newScene.translation = this.Translation;
            newScene.Size = this.Size;
            newScene.DeltaScale = this.DeltaScale;
            newScene.DeltaTranslation = this.DeltaTranslation;
            newScene.ImageRotationAngle = this.ImageRotationAngle;
            newScene.IsHideROI = this.IsHideROI;
            newScene.IsInvertFlag = this.IsInvertFlag;
            newScene.IsRotation = this.IsRotation;
            newScene.RotateAngle = this.RotateAngle;
            newScene.WindowLevel = this.WindowLevel;
            newScene.WindowWidth = this.WindowWidth;

            foreach (var sceneObj in this.SceneObjList) {
                // Each object is cloned in list order and re-pointed at the new scene, so the
                // clone keeps the same front image.
                var newObj = sceneObj.Clone() as FusionSceneObj;
                newObj.Parent = newScene;
                newScene.SceneObjList.Add(newObj);
            }
            return newScene;
        }

        public FusionSceneImg GetSceneImage()
        {
            // List order decides the active image: the first FusionSceneImg wins, which is why
            // PushFrontSceneImg inserts at index 0. Returns null when there is none.
            return SceneObjList.OfType<FusionSceneImg>().FirstOrDefault();
        }
    }
}
