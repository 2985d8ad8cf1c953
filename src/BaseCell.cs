/*
 * Describes viewer cell grids and turns 16-bit pixel buffers into 8-bit WPF bitmaps by a window
 * level and width. CellsLayout holds a row and column count, maps LayoutType values to square
 * grids and reports how many cells fill one frame. LungImage maps raw pixels to grayscale either
 * with its own clamping loops or by wrapping the buffer in a DICOM dataset and letting the DICOM
 * library render it. MPRRectangleListInfo ties a numbered MPR cutting rectangle to the plane it is
 * shown on.
 */
using MelveVanRenderer;
using System.IO;
using System.Windows.Media.Imaging;
using Dicom;
using Dicom.Imaging;

namespace ViewerControlLayout
{
    /// <summary>
    /// CellsLayout 的摘要说明
    /// </summary>
    public class CellsLayout
    {
        /// <summary>
        /// A new layout is a single cell until rows and columns are set.
        /// </summary>
        public CellsLayout()
        {
            Rows = 1;
            Columns = 1;
        }

        /// <summary>
        /// Values are stored as given, with no check for zero or negative counts.
        /// </summary>
        public CellsLayout(int rows, int columns)
        {
            this.Rows = rows;
            this.Columns = columns;
        }

        public int Rows { get; set; }

        public int Columns { get; set; }

        /// <summary>
        /// A 2x2 layout gives 4; a zero in either count gives 0.
        /// </summary>
        public int CellsPerFrame()
        {
            return Rows * Columns;
        }

        /// <summary>
        /// True only when both counts equal the given ones, so a 2x3 layout does not match (3, 2).
        /// </summary>
        public bool IsMatch(int row, int col)
        {
            return Rows == row && Columns == col;
        }

        public static CellsLayout GetLayoutFrom(LayoutType layoutType)
        {
            switch (layoutType)
            {
                case LayoutType.LT_1X1:
                    return new CellsLayout(1, 1);
                case LayoutType.LT_2X2:
                    return new CellsLayout(2, 2);
                case LayoutType.LT_3X3:
                    return new CellsLayout(3, 3);
                case LayoutType.LT_4X4:
                    return new CellsLayout(4, 4);
                // Any LayoutType without its own case falls back to a single cell rather than
                // throwing.
                default:
                    return new CellsLayout(1, 1);
            }
        }
    }

    /// <summary>
    /// LungImage 的摘要说明
    /// </summary>
    internal class LungImage
    {
        NLog.ILogger _logger;
        public LungImage(NLog.ILogger logger)
        {
            _logger = logger;
        }

        #region 新建 BitmapSource

        /// <summary>
        /// 数据创建 BitmapSource
        /// </summary>
        /// <param name="height"></param>
        /// <param name="width"></param>
        private System.Windows.Media.Imaging.BitmapSource ImageDataSigned(int width, int height, System.Windows.Media.PixelFormat pf, double wl, double ww, short[] originalImageSigned)
        {
            // One byte per pixel, so a row is width bytes long; pf must be an 8-bit format for
            // this stride and buffer size to agree.
            int stride = width;

            double minDst;
            double maxDst;
            double factor;
            byte[] pixels = new byte[width * height];

            // The window spans wl ± ww/2; for wl 40 and ww 400 that is -160 to 240.
            minDst = wl - (ww / 2);
            maxDst = wl + (ww / 2);

            // Values at or below -4096 always map to black, even when the window starts lower.
            double MinIntensity = -4096;
            if (minDst < -32768)
                minDst = -32768;
            if (maxDst > 32767)
                maxDst = 32767;

            double cur_min;
            // Only the black threshold is raised to -4096; the scaling below still subtracts the
            // unraised minDst.
            if (minDst < MinIntensity)
                cur_min = MinIntensity;
            else
                cur_min = minDst;

            // For ww 400 the factor is 0.64, so 256 output levels span the window; when ww is 0,
            // minDst equals maxDst and every pixel takes one of the two clamp branches, so this
            // factor is never used.
            factor = 256.0f / ww;

            for (uint i = 0; i < width * height; i++)
            {
                // The array must hold at least width*height values.
                if (originalImageSigned[i] <= cur_min)
                {
                    pixels[i] = 0;
                }
                else if (originalImageSigned[i] >= maxDst)
                {
                    pixels[i] = 255;
                }
                else
                {
                    // Worked example with wl 40, ww 400: the value 40 gives (40 + 160) * 0.64 =
                    // 128, and 239 gives 255.36, which the cast truncates to 255.
                    pixels[i] = (byte)((originalImageSigned[i] - minDst) * factor);
                }
            }

            // 96 dpi on both axes and no palette, which suits a grayscale format.
            return System.Windows.Media.Imaging.BitmapSource.Create(width, height, 96, 96, pf, null, pixels, stride);
        }

        /// <summary>
        /// Works like the signed version, but the window is clamped to the ushort range 0 to 65535
        /// and there is no separate black threshold.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapSource ImageDataUnSigned(int width, int height, System.Windows.Media.PixelFormat pf, double wl, double ww, ushort[] originalImage)
        {
            // BitmapSource   
            int stride = width;

            double minDst;
            double maxDst;
            double factor;
            byte[] pixels = new byte[width * height];

            minDst = wl - (ww / 2);
            maxDst = wl + (ww / 2);

            if (minDst < 0)
                minDst = 0;
            if (maxDst > 65535)
                maxDst = 65535;

            factor = 256.0f / ww;

            for (uint i = 0; i < width * height; i++)
            {
                if (originalImage[i] <= minDst)
                {
                    pixels[i] = 0;
                }
                else if (originalImage[i] >= maxDst)
                {
                    pixels[i] = 255;
                }
                else
                {
                    // For wl 1000 and ww 500 the window is 750 to 1250, so the value 1000 gives
                    // 250 * 0.512 = 128.
                    pixels[i] = (byte)((originalImage[i] - minDst) * factor);
                }
            }

            return System.Windows.Media.Imaging.BitmapSource.Create(width, height, 96, 96, pf, null, pixels, stride);
        }

        /// <summary>
        /// Leaves the windowing to the DICOM library instead of the loops above, so its result
        /// depends on how the dataset built here describes the pixels.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource UpdateImageSource(MprPixelData pixelData, double ww, double wl)
        {
            var buffer = new Dicom.IO.Buffer.MemoryByteBuffer(pixelData.Data);

            // Width, height and bits per pixel come from the MPR data, and they must match the
            // length of the buffer added as the frame.
            var dicomPixelData = DicomPixelDataFactory.CreateDicomPixelData(pixelData.Width, pixelData.Height, pixelData.BPP);
            dicomPixelData.AddFrame(buffer);
            var image = new Dicom.Imaging.DicomImage(dicomPixelData.Dataset);
            // Window values must be set before RenderImage, which renders with the image's current
            // width and center.
            image.WindowWidth = ww;
            image.WindowCenter = wl;
            // Frame 0 is the only frame this dataset holds.
            return image.RenderImage(0).AsWriteableBitmap();
        }
    }

    #endregion 新建 BitmapSource

    /// <summary>
    /// MPR切割平面 矩形列表信息
    /// </summary>
    public class MPRRectangleListInfo
    {
        /// <summary>
        /// MPR切割平面编号
        /// </summary>
        public int RectangleNumber = 0;
        /// <summary>
        /// MPR切割平面的矩形对象
        /// </summary>
        public MprRectangle MprRectangle = new MprRectangle();
        /// <summary>
        /// 对应在图上的展示位置，不用于存储，用于与图像关联，因为3D图像时会切换工作面板，从而在原来面板的基础上回收资源，故将其重要部分在此处提取出来存储
        /// </summary>
        public DicomPlanes PlanTypeIns { get; set; }

        /// <summary>
        /// The object is shown as its number alone when converted to text.
        /// </summary>
        public override string ToString()
        {
            return RectangleNumber.ToString();
        }
    }
}
