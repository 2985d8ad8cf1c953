/*
 * Wraps the renderer's endoscopy engine as a fly-through view of a fixed frame size. The
 * constructor creates the engine along with a matching BGRA buffer and bitmap. ChangePosition and
 * MoveUp/MoveDown steer the engine's camera, Render pulls a frame into the buffer and shows it
 * through the bitmap, and GetImageData turns the last rendered buffer into RGB. Window values are
 * stored but not passed on, and the rotate, scale and mask members do nothing. Dispose releases
 * the engine and nulls it, so methods that use it must not be called afterwards.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using MelveVanRenderer;

namespace ViewerControlLayout
{
    public class EspVolume : IVolume, IDisposable
    {
        private FirstPersonCamera camera = new FirstPersonCamera();
        private Frustum frustum = new Frustum();

        private Endoscopy _endoscopy;
        private float _windowWidth;
        private float _windowLevel;
        private uint _frameWidth;
        private uint _frameHeight;
        private byte[] _pixelData;
        private WriteableBitmap _espWriteBitmap;
        private Int32Rect _rect;

        public Volume Data { get; }

        public EspVolume(Volume vol, int frameWidth, int frameHeight)
        {
            // These defaults are what the first ApplyWindowing call is compared against.
            _windowLevel = 500;
            _windowWidth = 1200;
            Data = vol;

            _endoscopy = new Endoscopy();
            _endoscopy.Create(vol, (uint)frameWidth, (uint)frameHeight);

            _frameWidth = (uint)frameWidth;
            _frameHeight = (uint)frameHeight;
            // Four bytes per pixel for BGRA; a 512×512 frame needs 1,048,576 bytes.
            _pixelData = new byte[_frameWidth * _frameHeight * 4];

            _espWriteBitmap = new WriteableBitmap(frameWidth, frameHeight, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            _rect = new Int32Rect(0, 0, frameWidth, frameHeight);
        }

        public void ApplyWindowing(double windowWidth, double windowLevel)
        {
            // An unchanged pair returns early. Otherwise the values are only stored: nothing is
            // redrawn and the engine is not told.
            if (windowWidth == this._windowWidth && windowLevel == this._windowLevel)
                return;

            _windowWidth = (float)windowWidth;
            _windowLevel = (float)windowLevel;
        }

        public void ChangePosition(float px, float py, float pz, float cx, float cy, float cz)
        {
            // Both points are forwarded as given, with the fixed values 60 and 0.01 as the last
            // two camera arguments.
            _endoscopy.SetCameraAttributes(px, py, pz, cx, cy, cz, 60f, 0.01f);
        }

        public void Render(ViewerCell cell)
        {
            // The frustum is refreshed before the read so that the frame reflects the latest
            // ChangePosition or Move call.
            _endoscopy.UpdateFrustumAttributes();
            _endoscopy.GetImageData(ref _pixelData);

            // The stride is width*4 bytes because the bitmap is Bgra32. The same bitmap is
            // rewritten on every render and passed to the scene again.
            _espWriteBitmap.WritePixels(_rect, _pixelData, (int)_frameWidth * 4, 0);
            cell.ActiveScene.DisplayImageSource(_espWriteBitmap);
        }

        public void SetResolution(Resolution resolution)
        {

        }
        public void SetPlaneCount(int count)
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
        }

        public void Rotate(float fFrmX, float fFrmY, float fToX, float fToY)
        {
        }

        public void Scale(float xx, float xy, float xz, float xw,
            float yx, float yy, float yz, float yw,
            float zx, float zy, float zz, float zw,
            float wx, float wy, float wz, float ww)
        {
        }

        /// <summary>
        /// The step, which defaults to 0.1, goes to the engine unchanged; the new view appears only
        /// on the next Render.
        /// </summary>
        public void MoveUp(float deltaTime = 0.1f)
        {
            _endoscopy.MoveUp(deltaTime);
        }

        public void MoveDown(float deltaTime = 0.1f)
        {
            _endoscopy.MoveDown(deltaTime);
        }

        public void SetRotateOrientation(string orientation)
        {
        }

        public void GetRotateMatrix(ref float[] rotateMatrix)
        {
        }

        public void GetRotateOrientationMatrix(ref float[] rotateMatrix)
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

                // Runs on both the disposing and non-disposing paths; disposedValue makes a second
                // Dispose do nothing.
                _endoscopy.Dispose();
                _endoscopy = null;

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
        /// Reads the buffer filled by the last Render, so before any Render it yields all zeros.
        /// Each pixel's B,G,R,A bytes become R,G,B and alpha is dropped. For example, pixel 1 reads
        /// source bytes 4–7 and writes destination bytes 3–5 as bytes 6, 5 and 4.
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
