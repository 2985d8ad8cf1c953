using MelveVanRenderer;
using System.Collections.Generic;
using System.Windows;

namespace ViewerControlLayout
{
    internal class BaseSettings
    {
        public BaseSettings()
        {

        }

        public static int MinImageCountToShow3D { get; } = 10;

        #region 3D 光照参数

        /* 亮度 R, G, B, 光照强度,金属度(T型),金属度(D型),粗糙度,BRDF系数, BRDF指数,环境光强度,
         * float lightIntensity;float LightType;float metalness; float roughness;float exponent;float BRDF;float ambient;
         * T1,T2,T3,BRDF(T型光照), D1,D2,D3,BRDF(D型光照)*/

        public static float[] lightProps = new float[] { 0.0f, 1.0f, 0.0f, 1.0f, 0.05f, 0.05f, 0.05f, 1.0f, 1.0f, 0.8f, 0.1f, 0.5f, 1.0f, 0.8f, 0.1f, 0.5f };

        public static float[] NoLightProps = new float[] { 0.5f, -0.5f, 0.5f, 0.0f, 0.2f, 0.2f, 0.2f, 1.0f, 0.3f, 0.4f, 0.9f, 1.0f, 0.1f, 0.8f, 0.2f, 1.0f };
        #endregion 3D 光照参数

    }

    /// <summary>
    /// CPR线集信息
    /// </summary>
    public class CPRLineListInfo
    {
        /// <summary>
        /// CPR线编号
        /// </summary>
        public int CPRLineNumber = 0;
        /// <summary>
        /// CPR线位置集，CPR勾画从头到尾所使用的点组合，一点代表一个像素
        /// </summary>
        public List<Point> CPRPoints = new List<Point>();
        /// <summary>
        /// 对应在图上的展示位置，不用于存储，用于与图像关联，因为3D图像时会切换工作面板，从而在原来面板的基础上回收资源，故将其重要部分在此处提取出来存储
        /// </summary>
        public DicomPlanes PlanTypeIns { get; set; }

        public override string ToString()
        {
            return CPRLineNumber.ToString();
        }
    }

    public class DicomImageDto
    {
        public int Width { get; private set; }

        public int Height { get; private set; }

        public int PixelRepresentation { get; private set; }

        public double PixelSpacingRow { get; private set; }

        public double RescaleIntercept { get; private set; }

        public double RescaleSlope { get; private set; }

        public byte[] PixelData { get; private set; }

        /// <summary>
        /// Protected so that instances come only from ReadFrom or a subclass.
        /// </summary>
        protected DicomImageDto()
        {
        }

        public static DicomImageDto ReadFrom(Dicom.DicomDataset dataset)
        {
            double pixelSpacingRow = 0;
            // The first of the two Pixel Spacing values (row spacing). If the tag is missing or
            // cannot be read, the spacing stays 0, so callers must treat 0 as unknown.
            dataset.TryGetValue(Dicom.DicomTag.PixelSpacing, 0, out pixelSpacingRow);
            DicomImageDto result = new DicomImageDto
            {
                PixelSpacingRow = pixelSpacingRow,
            };

            var pixelData = Dicom.Imaging.DicomPixelData.Create(dataset);
            result.Width = pixelData.Width;
            result.Height = pixelData.Height;
            result.PixelRepresentation = (int)pixelData.PixelRepresentation;
            // Only the first frame is kept, and any further frames of a multi-frame dataset are
            // dropped. The bytes are the raw stored samples, before slope and intercept.
            result.PixelData = pixelData.GetFrame(0).Data;

            var options = Dicom.Imaging.GrayscaleRenderOptions.FromDataset(dataset);
            // Slope and intercept are stored beside the raw data, not applied. Stored 1024 with
            // slope 1 and intercept −1024 gives a modality value of 0.
            result.RescaleIntercept = options.RescaleIntercept;
            result.RescaleSlope = options.RescaleSlope;

            return result;
        }
    }
}
