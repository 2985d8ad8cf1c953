/*
 * Holds the bindable values a ruler overlay shows: zoom as a percentage, a length per pixel, a
 * font size and a ruler size, and each setter raises a change notification under its property
 * name. Callers push the values in through SetZoomRatio and SetPixelLength. AdjustTextFontSize
 * picks a font size from the control's width and height, then derives the ruler size from that
 * font size, so the ruler size always follows the font size chosen in the same call.
 */
using Melvevan.WS.Model.Mvvm;
using ViewerControlLayout.ROIModels;

namespace ViewerControlLayout.ViewModels
{
    public class FusionRulerControlViewModel : BindableObject
    {
        /// <summary>
        /// Starts at 100, which SetZoomRatio would produce from a factor of 1.
        /// </summary>
        private double zoomRatio = 100;
        /// <summary>
        /// 控件属性，用于数据绑定，比例
        /// 百分比
        /// </summary>
        public double ZoomRatio
        {
            get
            {
                return zoomRatio;
            }

            set
            {
                zoomRatio = value;
                this.RaisePropertyChanged("ZoomRatio");
            }
        }

        /// <summary>
        /// Stays 0 until SetPixelLength gets a non-null scene image.
        /// </summary>
        private double pixelLength = 0;
        /// <summary>
        /// 控件属性，用于数据绑定，单位像素尺寸
        /// </summary>
        public double PixelLength
        {
            get
            {
                return pixelLength;
            }

            set
            {
                pixelLength = value;
                this.RaisePropertyChanged("PixelLength");
            }
        }

        private double fontSize;
        /// <summary>
        /// 控件属性，用于数据绑定，控件字体大小
        /// </summary>
        public double FontSize
        {
            get
            {
                return fontSize;
            }

            set
            {
                fontSize = value;
                this.RaisePropertyChanged("FontSize");
            }
        }

        private double rulerSize;
        public double RulerSize
        {
            get
            {
                return rulerSize;
            }

            set
            {
                rulerSize = value;
                this.RaisePropertyChanged("RulerSize");
            }
        }

        public FusionRulerControlViewModel()
        {
        }

        /// <summary>
        /// 获取比例信息并显示
        /// </summary>
        /// <param name="pRatio"></param>
        public void SetZoomRatio(double pRatio)
        {
            // Turns a factor into a percentage, so 1.5 gives 150.
            ZoomRatio = pRatio * 100;
        }
        /// <summary>
        /// 获取像素信息并显示
        /// </summary>
        /// <param name="sceneImg"></param>
        public void SetPixelLength(FusionSceneImg sceneImg)
        {
            if (sceneImg == null)
            {
                // A null image leaves PixelLength at its previous value.
                return;
            }
            DicomImageDto imageDto = sceneImg.GetOriginalImageDto();
            double pixelSpacing = imageDto.PixelSpacingRow;
            // The row spacing is divided by the image's Ratio and multiplied by the parent's
            // Scale; spacing 0.5 with Ratio 2 and Scale 1 gives 0.25.
            PixelLength = pixelSpacing / sceneImg.Ratio * sceneImg.Parent.Scale;
        }
        /// <summary>
        /// 调整控件同时调整控件字体大小
        /// </summary>
        public void AdjustTextFontSize(double width, double height)
        {

            int fontMinSize = 4;
            // Either dimension can select a branch, and the lower ranges are tested first, so the
            // smaller side decides once both sides are at least 100: 120 by 700 gives size 5, and
            // 90 by anything gives 4.
            if (width < 100 || height < 100)
            {
                FontSize = fontMinSize;
            }
            else if ((width < 130 && width >= 100) || (height < 130 && height >= 100))
            {
                FontSize = 5;
            }
            else if ((width < 150 && width >= 130) || (height < 150 && height >= 130))
            {
                FontSize = 6;
            }
            else if ((width < 200 && width >= 150) || (height < 200 && height >= 150))
            {
                FontSize = 7;
            }
            else if ((width < 250 && width >= 200) || (height < 250 && height >= 200))
            {
                FontSize = 8;
            }
            else if ((width < 300 && width >= 250) || (height < 300 && height >= 250))
            {
                FontSize = 9;
            }
            else if ((width < 400 && width >= 300) || (height < 400 && height >= 300))
            {
                FontSize = 10;
            }
            else if ((width < 600 && width >= 400) || (height < 600 && height >= 400))
            {
                FontSize = 11;
            }
            else if ((width < 800 && width >= 600) || (height < 800 && height >= 600))
            {
                FontSize = 12;
            }
            else if (width >= 800 || height >= 800)
            {
                // This branch is reached once both sides are at least 800.
                FontSize = 13;
            }
            // This reads the FontSize just set and pairs the font sizes off: 4 and 5 give ruler
            // size 3, 6 and 7 give 5, 8 and 9 give 7, 10 and 11 give 9, and 12 and up give 11.
            if(FontSize <= 5)
            {
                RulerSize = 3;
            }
            else if(FontSize <= 7)
            {
                RulerSize = 5;
            }
            else if (FontSize <= 9)
            {
                RulerSize = 7;
            }
            else if (FontSize <= 11)
            {
                RulerSize = 9;
            }
            else
            {
                RulerSize = 11;
            }
        }
    }
}
