/*
 * Runs a renderer Mip over one volume and keeps each projection as a frame of signed 16-bit values
 * for the cell's scene. The constructor fixes the frame size and takes the starting window from
 * the volume. Render pulls the raw projection, converts it and hands it to the scene. GetImageData
 * later turns that stored frame into grey RGB with whatever window ApplyWindowing last set, so a
 * window change needs no new render. Rotation, resolution, orientation and mask calls go straight
 * to the Mip.
 */
using System;
using MelveVanRenderer;

namespace ViewerControlLayout
{
    /// <summary>
    /// Maximum (mode 0) or minimum (mode 1) intensity projection of a 3D viewer cell, shown as a
    /// 16-bit image of modality values that the scene windows.
    /// </summary>
    public class MipVolume : IVolume, IDisposable
    {
        private Mip _mip;
        private readonly int _frameWidth;
        private readonly int _frameHeight;
        /// <summary>
        /// Stays null until the first Render, and GetImageData checks that null to return no data.
        /// </summary>
        private MprPixelData _frame;
        private double _windowWidth;
        private double _windowLevel;

        public Volume Data { get; }

        public MipVolume(Volume vol, int frameWidth, int frameHeight, uint mode)
        {
            Data = vol;
            _frameWidth = frameWidth;
            _frameHeight = frameHeight;
            _windowWidth = vol.WindowWidth;
            _windowLevel = vol.WindowLevel;
            _mip = Mip.Create(vol, (uint)frameWidth, (uint)frameHeight, mode);
        }

        /// <summary>
        /// The window of the RGB frame that GetImageData gives.
        /// </summary>
        public void ApplyWindowing(double windowWidth, double windowLevel)
        {
            _windowWidth = windowWidth;
            _windowLevel = windowLevel;
        }

        public void Render(ViewerCell cell)
        {
            // Two bytes per pixel, so a 512 × 512 frame needs a buffer of 524288 bytes, which is
            // passed to GetRawData.
            byte[] raw = new byte[_frameWidth * _frameHeight * 2];
            _mip.GetRawData(ref raw);
            // The projection's raw values become modality values, as the planes are.
            _frame = new MprPixelData(_frameWidth, _frameHeight, 16);
            for (int i = 0; i < _frameWidth * _frameHeight; i++)
            {
                // Each pixel is read as an Int16 at byte offset 2i, mapped through
                // Data.RawToValue, rounded, and clamped to the short range. A result of 40000 is
                // stored as 32767 instead of wrapping to a negative number.
                short value = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(Data.RawToValue(BitConverter.ToInt16(raw, 2 * i)))));
                _frame.Data[2 * i] = (byte)value;
                _frame.Data[2 * i + 1] = (byte)(value >> 8);
            }
            cell.ActiveScene.ResetMprImage(_frame);

            var containerControl = cell.GetViewer();
            // When the viewer is null, the frame is still set on the scene, but the slider and
            // labels are left as they are.
            containerControl?.DisableSlider();
            containerControl?.ShowOrHideModeLabel(true);
            containerControl?.ShowOrHideOrientation(true);
        }

        public void Rotate(float xx, float xy, float xz, float xw,
            float yx, float yy, float yz, float yw,
            float zx, float zy, float zz, float zw,
            float wx, float wy, float wz, float ww)
        {
            _mip.SetRotateMatrix(xx, xy, xz, xw, yx, yy, yz, yw, zx, zy, zz, zw, wx, wy, wz, ww);
        }

        public void RotateAbs(float xx, float xy, float xz, float xw,
            float yx, float yy, float yz, float yw,
            float zx, float zy, float zz, float zw,
            float wx, float wy, float wz, float ww)
        {
            _mip.SetAbsRotateMatrix(xx, xy, xz, xw, yx, yy, yz, yw, zx, zy, zz, zw, wx, wy, wz, ww);
        }

        public void SetResolution(Resolution resolution)
        {
            _mip.SetResolution(resolution);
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
        /// The last rendered frame as RGB, grey by the current window; null before the first render.
        /// </summary>
        public void GetImageData(out byte[] imageData, out int frameWidth, out int frameHeight)
        {
            frameWidth = _frameWidth;
            frameHeight = _frameHeight;
            imageData = null;
            if (_frame == null)
                return;
            imageData = new byte[_frameWidth * _frameHeight * 3];
            // A linear window maps values from low to low + width onto 0..255, and a width below 1
            // counts as 1 so there is no division by zero. With level 40 and width 400, low is
            // -160, so a value of 40 gives (40 + 160) / 400 × 255 = 127.5. That is clamped to
            // 0..255 and truncated to 127 by the byte cast.
            double low = _windowLevel - _windowWidth / 2;
            for (int i = 0; i < _frameWidth * _frameHeight; i++)
            {
                double grey = (BitConverter.ToInt16(_frame.Data, 2 * i) - low) / Math.Max(1, _windowWidth) * 255;
                imageData[3 * i] = imageData[3 * i + 1] = imageData[3 * i + 2] = (byte)Math.Max(0, Math.Min(255, grey));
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

        public void Dispose()
        {
            _mip?.Dispose();
            _mip = null;
        }
    }
}
