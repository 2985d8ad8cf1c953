/*
 * Drives the renderer's MIP engine for a fusion cell. Transform, resolution, plane-count,
 * orientation, mask and mode calls are forwarded straight to the engine. Render fetches a 16-bit
 * raw projection and hands it to the scene to window and show, then copies the scene's displayed
 * BGRA pixels back into _pixelData. As a result, GetImageData returns only what the last Render
 * displayed, windowing included. The factory shares this one object between MIP and MinIP through
 * SetMode.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using MelveVanRenderer;
using Mip = MelveVanRenderer.Mip;
using ViewerControlLayout.ROIModels;

namespace ViewerControlLayout
{
    public class FusionMipVolume : FusionIVolume
    {
        private Mip _mip;
        private uint _frameWidth;
        private uint _frameHeight;
        private byte[] _pixelData;
        private Int32Rect _rect;

        public Volume Data { get; }

        public FusionMipVolume(Volume vol, int frameWidth, int frameHeight)
        {
            Data = vol;
            _mip = Mip.Create(vol, (uint)frameWidth, (uint)frameHeight, 0);

            _frameWidth = (uint)frameWidth;
            _frameHeight = (uint)frameHeight;
            // BGRA copy of the frame as the cell shows it, filled by Render for GetImageData.
            _pixelData = new byte[_frameWidth* _frameHeight * 4];
            _rect = new Int32Rect(0, 0, frameWidth, frameHeight);
        }

        public void ApplyWindowing(double windowWidth, double windowLevel)
        {
        }

        public void Render(FusionViewerCell cell)
        {
            // Two bytes per pixel, matching the 16-bit MprPixelData built next; a 512×512 frame
            // needs 524,288 bytes. The array is allocated anew on every render.
            byte[] rawPixelData = new byte[_frameWidth * _frameHeight * 2];
            _mip.GetRawData(ref rawPixelData);
            MprPixelData data = new MprPixelData((int)_frameWidth, (int)_frameHeight, 16) {Data = rawPixelData};
            // The scene, not this class, turns the raw 16-bit values into the displayed image,
            // which is why ApplyWindowing here is empty.
            cell.ActiveScene.ResetMprImage(data);
            // GetImageData gives the projection as the scene has just windowed it into its image.
            (cell.ActiveScene.GetSceneImage().GetUserControl().Source as BitmapSource).CopyPixels(_rect, _pixelData, (int)_frameWidth * 4, 0);

            var containerControl = cell.GetViewer();
            // The slider is disabled for MIP output while the 3D viewport state is left unchanged.
            containerControl?.DisableSlider();
        }

        public void SetResolution(Resolution resolution)
        {
            _mip.SetResolution(resolution);
        }
        public void SetPlaneCount(int count)
        {
            _mip.SetPlaneCount((uint)count);
        }
        public void Rotate(float xx, float xy, float xz, float xw,
            float yx, float yy, float yz, float yw,
            float zx, float zy, float zz, float zw,
            float wx, float wy, float wz, float ww)
        {
            _mip.SetRotateMatrix(xx, xy, xz, xw,
                yx, yy, yz, yw,
                zx, zy, zz, zw,
                wx, wy, wz, ww);
        }

        public void RotateAbs(float xx, float xy, float xz, float xw,
            float yx, float yy, float yz, float yw,
            float zx, float zy, float zz, float zw,
            float wx, float wy, float wz, float ww)
        {
            _mip.SetAbsRotateMatrix(xx, xy, xz, xw,
                yx, yy, yz, yw,
                zx, zy, zz, zw,
                wx, wy, wz, ww);
        }

        public void Rotate(float fFrmX, float fFrmY, float fToX, float fToY)
        {
            // The two-point drag form is forwarded as well, unlike in the surface renderer, where
            // it is ignored.
            _mip.SetRotateMatrix(fFrmX, fFrmY, fToX, fToY);
        }

        public void Scale(float xx, float xy, float xz, float xw,
            float yx, float yy, float yz, float yw,
            float zx, float zy, float zz, float zw,
            float wx, float wy, float wz, float ww)
        {
            _mip.SetScaleMatrix(xx, xy, xz, xw,
                yx, yy, yz, yw,
                zx, zy, zz, zw,
                wx, wy, wz, ww);
        }

        public void SetRotateOrientation(string orientation)
        {
            _mip.SetRotateOrientation(orientation);
        }

        public void GetRotateMatrix(ref float[] rotateMatrix)
        {
            _mip.GetRotateMatrix(ref rotateMatrix);
        }

        /// <summary>
        /// Fills the caller's array with the current rotation, then replaces the caller's reference
        /// with the orientation matrix that the engine's volume derives from it.
        /// </summary>
        public void GetRotateOrientationMatrix(ref float[] rotateMatrix)
        {
            _mip.GetRotateMatrix(ref rotateMatrix);
            rotateMatrix = _mip.MipVolume.GetRotateOrientationMatrix(rotateMatrix);
        }

        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                }

                // Runs whether or not disposing is true, and is followed by a forced full
                // collection; disposedValue makes a second Dispose do nothing.
                _mip.Dispose();
                _mip = null;
                GC.Collect();

                disposedValue = true;
            }
        }

        // 添加此代码以正确实现可处置模式。
        public void Dispose()
        {
            // 请勿更改此代码。将清理代码放入以上 Dispose(bool disposing) 中。
            Dispose(true);
        }
        #endregion


        /// <summary>
        /// Same BGRA-to-RGB reordering as the other volumes, but the source is the scene's windowed
        /// image copied during Render, not the raw projection.
        /// </summary>
        public void GetImageData(out byte[] imageData, out int frameWidth, out int frameHeight)
        {
            frameWidth = (int)_frameWidth;
            frameHeight = (int)_frameHeight;

            int pixelCount = (int)(_frameWidth * _frameHeight);
            imageData = new byte[pixelCount * 3];
            for (int i = 0; i < pixelCount; i++)
            {
                int bgraIndex = i * 4;
                imageData[i * 3] = _pixelData[bgraIndex + 2];
                imageData[i * 3 + 1] = _pixelData[bgraIndex + 1];
                imageData[i * 3 + 2] = _pixelData[bgraIndex + 0];
            }
        }

        public void SetMaskBitmap(byte[] result)
        {
            _mip.SetMaskBitmap(result);
        }

        public void RestoreMask()
        {
            _mip.ReStoreMask();
        }

        /// <summary>
        /// The factory passes 0 for MIP and 1 for MinIP on this same object, so the last call
        /// decides which projection the next Render gives.
        /// </summary>
        public void SetMode(uint mode)
        {
            _mip.SetMode(mode);
        }

        /// <summary>
        /// Returns the engine's list as is; the factory exposes it as GetMipHistogram.
        /// </summary>
        public System.Collections.Generic.List<Vector> GetInst()
        {
            return _mip.GetInst();
        }
    }
}
