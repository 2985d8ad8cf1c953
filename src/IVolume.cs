/*
 * Defines what a 3D viewer cell can ask of the volume it shows: a window, a render into the cell,
 * rotation by a matrix given as sixteen floats (Rotate and RotateAbs), a resolution or rotation
 * orientation, the current rotation matrix, the rendered frame, and setting or restoring a mask.
 * Data exposes the renderer Volume underneath.
 */
using MelveVanRenderer;

namespace ViewerControlLayout
{
    /// <summary>
    /// A volume rendered into a 3D viewer cell: EmptyVolume, EspVolume, SsdVolume, MipVolume and VrtVolume.
    /// </summary>
    public interface IVolume
    {
        Volume Data { get; }

        void ApplyWindowing(double windowWidth, double windowLevel);

        void Render(ViewerCell cell);

        void Rotate(float xx, float xy, float xz, float xw,
            float yx, float yy, float yz, float yw,
            float zx, float zy, float zz, float zw,
            float wx, float wy, float wz, float ww);

        void RotateAbs(float xx, float xy, float xz, float xw,
            float yx, float yy, float yz, float yw,
            float zx, float zy, float zz, float zw,
            float wx, float wy, float wz, float ww);

        void SetResolution(Resolution resolution);

        void SetRotateOrientation(string orientation);

        void GetRotateMatrix(ref float[] rotateMatrix);

        void GetImageData(out byte[] imageData, out int frameWidth, out int frameHeight);

        void SetMaskBitmap(byte[] result);

        void RestoreMask();
    }
}
