/*
 * Stands in as a volume when there is nothing to render in 3D. Render fills the active scene with
 * a uniform 512×512 16-bit image and hides the viewer's slider, mode label and orientation marks.
 * Windowing, scaling, resolution, plane count and masking calls are ignored. RotateAbs keeps a 3×3
 * part of the matrix so that GetRotateMatrix can hand it back later.
 */
using System;
using MelveVanRenderer;

namespace ViewerControlLayout
{
    class EmptyVolume : IVolume
    {
        /// <summary>
        /// A row-major 3×3 rotation, kept only for GetRotateMatrix. RotateAbs replaces the whole
        /// array rather than editing it.
        /// </summary>
        private float[] _rotateTrans = new float[9];
        public Volume Data { get; }

        public EmptyVolume(Volume volume)
        {
            Data = volume;
        }

        public void ApplyWindowing(double windowWidth, double windowLevel)
        {
        }

        public void Render(ViewerCell cell)
        {
            // All 262,144 samples are set to -4096 before the copy, so the image is uniform rather
            // than left at zero.
            short[] buf = new short[512 * 512];
            for (int i = 0; i < buf.Length; i++)
            {
                buf[i] = -4096;
            }

            MprPixelData data = new MprPixelData(512, 512, 16);
            // BlockCopy counts bytes, not shorts, so the length is 512*512*2 = 524,288 bytes;
            // data.Data must hold at least that many.
            Buffer.BlockCopy(buf, 0, data.Data, 0, buf.Length * sizeof(short));

            cell.ActiveScene.ResetMprImage(data);

            var containerControl = cell.GetViewer();
            containerControl?.DisableSlider();
            containerControl?.ShowOrHideModeLabel(false);
            containerControl?.ShowOrHideOrientation(false);
        }

        public void Rotate(float fFrmX, float fFrmY, float fToX, float fToY)
        {
        }

        public void Rotate(float xx, float xy, float xz, float xw,
            float yx, float yy, float yz, float yw,
            float zx, float zy, float zz, float zw,
            float wx, float wy, float wz, float ww)
        {
        }

        public void RotateAbs(float xx, float xy, float xz, float xw,
            float yx, float yy, float yz, float yw,
            float zx, float zy, float zz, float zw,
            float wx, float wy, float wz, float ww)
        {
            // Keeps only the first three components of the x, y and z rows; the w row and the w
            // components are dropped, giving nine floats.
            _rotateTrans = new[]
            {
                xx, xy, xz,
                yx, yy, yz,
                zx, zy, zz,
            };
        }

        public void Scale(float xx, float xy, float xz, float xw,
            float yx, float yy, float yz, float yw,
            float zx, float zy, float zz, float zw,
            float wx, float wy, float wz, float ww)
        {
        }

        public void SetPlaneCount(int count)
        {
        }

        public void SetResolution(Resolution resolution)
        {
        }

        public void SetRotateOrientation(string orientation)
        {
        }

        public void GetRotateMatrix(ref float[] rotateMatrix)
        {
            // Hands back the stored array itself, so a caller that writes into it changes what
            // later calls return.
            rotateMatrix = _rotateTrans;
        }

        public void GetRotateOrientationMatrix(ref float[] rotateMatrix)
        {
        }

        public void GetImageData(out byte[] imageData, out int frameWidth, out int frameHeight)
        {
            // No pixels are produced, so callers get a null buffer with a width and height of
            // zero.
            imageData = null;
            frameWidth = 0;
            frameHeight = 0;
        }

        public void SetMaskBitmap(byte[] result)
        {
        }

        public void RestoreMask()
        {
        }
    }
}
