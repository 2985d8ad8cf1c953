/*
 * Volume rendering for a fusion cell. The transfer-function array _tffP and the light parameters
 * come from the LUT at construction and can be swapped by SetLUT. ApplyWindowing shifts entries of
 * _tffP in place, while Render builds a TTF from the current array each time, applies lighting,
 * pulls a BGRA frame and shows it. Setting or restoring the mask redraws at once through Render.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using MelveVanRenderer;
using Melvevan.WS.Model;
using ViewerControlLayout.ROIModels;

namespace ViewerControlLayout
{
    public class FusionVrtVolume : FusionIVolume
    {
        private Vrt _vrt;
        private float[] _tffP;
        private float[] _lightP;
        private bool _enableLighting;
        private uint _frameWidth;
        private uint _frameHeight;
        private WriteableBitmap _vrtWriteBitmap;
        private byte[] _pixelData;
        private double _windowWidth;
        private double _windowLevel;

        private Int32Rect _rect;

        public Volume Data { get; }

        public FusionVrtVolume(Volume volume, int frameWidth, int frameHeight, float winLevel, float winWidth, IVrtLUT vrtLut)
        {
            Data = volume;
            // TTFP2 returns a fresh copy, so ApplyWindowing shifts values in this volume's own
            // array and leaves the LUT object unchanged.
            _tffP = vrtLut.TTFP2;
            _lightP = vrtLut.LightP;

            _vrt = Vrt.Create(volume, (uint)frameWidth, (uint)frameHeight, _tffP);

            _frameWidth = (uint)frameWidth;
            _frameHeight = (uint)frameHeight;
            _pixelData = new byte[_frameWidth * _frameHeight * 4];

            _vrtWriteBitmap = new WriteableBitmap(frameWidth, frameHeight, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            _rect = new Int32Rect(0, 0, frameWidth, frameHeight);

            _windowWidth = winWidth;
            _windowLevel = winLevel;
        }

        public void ApplyWindowing(double windowWidth, double windowLevel)
        {
            // The level change is scaled by 1/65535. With a previous level of 40 and a new one of
            // 140, deltaWL = -100/65535 ≈ -0.001526, so each shifted entry rises by about
            // 0.003052. The window width is stored but plays no part in the shift.
            float deltaWL = (float)(_windowLevel - windowLevel) / 65535.0f;

            if (_tffP != null)
            {
                // Element 0 is read as the point count, and odd indices are shifted for count−1
                // points: a count of 4 shifts indices 1, 3 and 5.
                float pointCount = _tffP[0];
                for (int i = 0; i < pointCount - 1; i++)
                {
                    // Subtracting twice the negative delta of a raised level moves these entries
                    // up.
                    _tffP[1 + 2 * i] -= deltaWL * 2;
                }
            }

            // The stored level becomes the base for the next call, so successive calls shift by
            // the difference from the previous call, not from the start.
            _windowWidth = windowWidth;
            _windowLevel = windowLevel;
        }

        public void Render(FusionViewerCell cell)
        {
            // 构建TFF
            TTF tff = new TTF(_tffP, -32768, (short) (-32768 + 6001), 6001, true); 

            // The TTF is rebuilt from _tffP on every render, so windowing and SetLUT changes show
            // up on the next Render and not before.
            _vrt.SetTTFdata(tff);
            // _enableLighting stays false until EnableLighting is called.
            _vrt.EnableLighting(_enableLighting);
            _vrt.SetLightParam(_lightP);
            _vrt.GetImageData(ref _pixelData);

            _vrtWriteBitmap.WritePixels(_rect, _pixelData, (int)_frameWidth * 4, 0);
            cell.ActiveScene.DisplayImageSource(_vrtWriteBitmap);

            var containerControl = cell.GetViewer();
            containerControl?.EnableViewport3D();
            // Unlike the surface renderer, this renderer keeps the slider disabled.
            containerControl?.DisableSlider();
        }

        public void SetResolution(Resolution resolution)
        {
            _vrt.SetResolution(resolution);
        }
        public void SetPlaneCount(int count)
        {
            _vrt.SetPlaneCount((uint)count);
        }
        public void Rotate(float xx, float xy, float xz, float xw,
            float yx, float yy, float yz, float yw,
            float zx, float zy, float zz, float zw,
            float wx, float wy, float wz, float ww)
        {
            _vrt.SetRotateMatrix(xx, xy, xz, xw,
             yx, yy, yz, yw,
             zx, zy, zz, zw,
             wx, wy, wz, ww);
        }

        public void Rotate(float fFrmX, float fFrmY, float fToX, float fToY)
        {
            _vrt.SetRotateMatrix(fFrmX, fFrmY, fToX, fToY);
        }

        public void Scale(float xx, float xy, float xz, float xw, float yx, float yy, float yz, float yw,
            float zx, float zy, float zz, float zw, float wx, float wy, float wz, float ww)
        {
            _vrt.SetScaleMatrix(xx, xy, xz, xw,
                yx, yy, yz, yw,
                zx, zy, zz, zw,
                wx, wy, wz, ww);
        }

        /// <summary>
        /// 装载LUT表
        /// </summary>
        /// <param name="myTFF"></param>
        /// <param name="myLight"></param>
        public void SetLUT(float[] myTFF, float[] myLight)
        {
            // Stores the caller's arrays, not copies, so later ApplyWindowing calls write into the
            // caller's TFF array. Nothing is redrawn until Render.
            _tffP = myTFF;
            _lightP = myLight;
        }

        /// <summary>
        /// 设置是否显示光影效果
        /// </summary>
        /// <param name="isLighting"></param>
        public void EnableLighting(bool isLighting)
        {
            _enableLighting = isLighting;
        }


        /// <summary>
        /// 设置蒙版
        /// </summary>
        /// <param name="result"></param>
        /// <param name="cell"></param>
        public void SetMaskBitmap(byte[] result, FusionViewerCell cell)
        {
            // Render runs straight away, so the cell shows the masked result without a separate
            // redraw.
            _vrt.SetMaskBitmap(result);
            this.Render(cell);
        }

        /// <summary>
        /// 恢复原始image
        /// </summary>
        public void RestoreMask(FusionViewerCell cell)
        {
            _vrt.ReStoreMask();
            this.Render(cell);
        }

    }
}
