/*
 * Surface rendering for the main viewer cell. The engine frame is fixed at 512×512, while the
 * buffer, bitmap and rectangle use the passed frame size. Render pulls a BGRA frame, shows it and
 * enables the slider, mode label and orientation marks. Matrix and absolute rotation, orientation
 * and isosurface value go to the engine. GetImageData turns the last rendered buffer into RGB, and
 * Dispose releases the engine.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using MelveVanRenderer;

namespace ViewerControlLayout
{
    public class SsdVolume : IVolume, IDisposable
    {
        private Ssd _ssd;
        private uint _frameWidth;
        private uint _frameHeight;
        private byte[] _pixelData;
        private WriteableBitmap _ssdWriteBitmap;
        private Int32Rect _rect;

        public Volume Data { get; }

        public SsdVolume(Volume vol, int frameWidth, int frameHeight)
        {
            _frameWidth = (uint)frameWidth;
            _frameHeight = (uint)frameHeight;
            _pixelData = new byte[_frameWidth * _frameHeight * 4];

            _ssdWriteBitmap = new WriteableBitmap(frameWidth, frameHeight, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            _rect = new Int32Rect(0, 0, frameWidth, frameHeight);
            Data = vol;

            // The engine is created at 512×512 whatever size was passed, while _pixelData and the
            // bitmap use the passed size. Render relies on the two agreeing, so 512×512 is the
            // size that matches.
            _ssd = Ssd.Create(vol, 512, 512, vol.WindowLevel);
        }

        public void ApplyWindowing(double windowWidth, double windowLevel)
        {
        }

        public void Render(ViewerCell cell)
        {
            // The engine fills the buffer in place, and GetImageData later reads this same buffer.
            _ssd.GetImageData(ref _pixelData);

            _ssdWriteBitmap.WritePixels(_rect, _pixelData, (int)_frameWidth * 4, 0);
            cell.ActiveScene.DisplayImageSource(_ssdWriteBitmap);

            // Showing the mode label and orientation undoes what the empty volume hides when it
            // renders.
            ViewerControl containerControl = cell.GetViewer();
            containerControl?.EnableSlider();
            containerControl?.ShowOrHideModeLabel(true);
            containerControl?.ShowOrHideOrientation(true);
        }

        public void Rotate(float xx, float xy, float xz, float xw,
             float yx, float yy, float yz, float yw,
             float zx, float zy, float zz, float zw,
             float wx, float wy, float wz, float ww)
        {
            _ssd.SetRotateMatrix(xx, xy, xz, xw,
             yx, yy, yz, yw,
             zx, zy, zz, zw,
             wx, wy, wz, ww);
        }

        public void RotateAbs(float xx, float xy, float xz, float xw,
           float yx, float yy, float yz, float yw,
           float zx, float zy, float zz, float zw,
           float wx, float wy, float wz, float ww)
        {
            // Forwarded to the engine's absolute setter, as opposed to Rotate's SetRotateMatrix,
            // which is kept separate.
            _ssd.SetAbsRotateMatrix(xx, xy, xz, xw,
             yx, yy, yz, yw,
             zx, zy, zz, zw,
             wx, wy, wz, ww);
        }

        public void Scale(float xx, float xy, float xz, float xw,
            float yx, float yy, float yz, float yw,
            float zx, float zy, float zz, float zw,
            float wx, float wy, float wz, float ww)
        {
        }

        public void SetIsosurfaceValue(int isoValue)
        {
            _ssd.SetIsosurfaceValue(isoValue);
        }

        public void SetRotateOrientation(string orientation)
        {
            _ssd.SetRotateOrientation(orientation);
        }

        public void GetRotateMatrix(ref float[] rotateMatrix)
        {
            _ssd.GetRotateMatrix(ref rotateMatrix);
        }

        public void GetRotateOrientationMatrix(ref float[] rotateMatrix)
        {
            _ssd.GetRotateMatrix(ref rotateMatrix);
            // Fills the caller's array with the current rotation, then replaces the caller's
            // reference with the orientation matrix derived by the engine's volume.
            rotateMatrix = _ssd.volume.GetRotateOrientationMatrix(rotateMatrix);
        }

        public void SetResolution(Resolution resolution)
        {
        }
        public void SetPlaneCount(int count)
        {
        }
        public void Rotate(float fFrmX, float fFrmY, float fToX, float fToY)
        {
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

                // Runs on both dispose paths; disposedValue makes a second call do nothing, and
                // methods that use _ssd must not be called afterwards.
                _ssd.Dispose();
                _ssd = null;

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
        /// Reorders each pixel's B,G,R,A from the last Render into R,G,B and drops alpha. A 512×512
        /// frame gives 786,432 bytes; before any Render the result is all zeros.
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
        }

        public void RestoreMask()
        {
        }
    }
}
