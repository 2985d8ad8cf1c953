using MelveVanRenderer;
using ViewerControlLayout.ROIModels;

namespace ViewerControlLayout
{
    /// <summary>
    /// A volume rendering shown in the fusion volume cell (MIP/MinIP, VRT, SSD or empty), as made
    /// by VolumeFactoryForFusion.
    /// </summary>
    public interface FusionIVolume
    {
        void ApplyWindowing(double windowWidth, double windowLevel);

        void Render(FusionViewerCell cell);

        void Rotate(float xx, float xy, float xz, float xw,
            float yx, float yy, float yz, float yw,
            float zx, float zy, float zz, float zw,
            float wx, float wy, float wz, float ww);

        void SetResolution(Resolution resolution);
    }
}
