using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelveVanRenderer;

namespace ViewerControlLayout
{
    /// <summary>
    /// Volume rendering of a 3D viewer cell through the preset's transfer function. It is the
    /// renderer's VrtVolume, so the window drag shifts the transfer function with Apply.
    /// </summary>
    public class VrtVolume : MelveVanRenderer.VrtVolume, IVolume
    {
        private readonly WriteableBitmap _bitmap;
        private byte[] _pixelData;
        private double _windowLevel;

        public VrtVolume(Volume volume, int frameWidth, int frameHeight, float[] ttfp, float[] lightP)
            : base(volume, frameWidth, frameHeight, ttfp)
        {
            Renderer.SetLightParam(lightP);
            _windowLevel = volume.WindowLevel;
            _pixelData = new byte[frameWidth * frameHeight * 4];
            _bitmap = new WriteableBitmap(frameWidth, frameHeight, 96, 96, PixelFormats.Bgra32, null);
        }

        /// <summary>
        /// A new level moves the transfer function by the change of level; the width is not used.
        /// </summary>
        public void ApplyWindowing(double windowWidth, double windowLevel)
        {
            if (double.IsNaN(windowLevel))
                return;
            Apply(windowLevel - _windowLevel);
            _windowLevel = windowLevel;
        }

        /// <summary>
        /// Renders the current view into the frame bitmap and returns it.
        /// </summary>
        public BitmapSource RenderFrame()
        {
            GetImageData(ref _pixelData);
            _bitmap.WritePixels(new Int32Rect(0, 0, FrameWidth, FrameHeight), _pixelData, FrameWidth * 4, 0);
            return _bitmap;
        }

        public void Render(ViewerCell cell)
        {
            cell.ActiveScene.DisplayImageSource(RenderFrame());

            var containerControl = cell.GetViewer();
            containerControl?.DisableSlider();
            containerControl?.ShowOrHideModeLabel(true);
            containerControl?.ShowOrHideOrientation(true);
        }

        public void Rotate(float xx, float xy, float xz, float xw,
            float yx, float yy, float yz, float yw,
            float zx, float zy, float zz, float zw,
            float wx, float wy, float wz, float ww)
        {
            Renderer.SetRotateMatrix(xx, xy, xz, xw, yx, yy, yz, yw, zx, zy, zz, zw, wx, wy, wz, ww);
        }

        public void RotateAbs(float xx, float xy, float xz, float xw,
            float yx, float yy, float yz, float yw,
            float zx, float zy, float zz, float zw,
            float wx, float wy, float wz, float ww)
        {
            Renderer.SetAbsRotateMatrix(xx, xy, xz, xw, yx, yy, yz, yw, zx, zy, zz, zw, wx, wy, wz, ww);
        }

        public void SetResolution(Resolution resolution)
        {
            Renderer.SetResolution(resolution);
        }

        public void SetRotateOrientation(string orientation)
        {
            Renderer.SetRotateOrientation(orientation);
        }

        public void GetRotateMatrix(ref float[] rotateMatrix)
        {
            Renderer.GetRotateMatrix(ref rotateMatrix);
        }

        /// <summary>
        /// The last rendered frame as RGB.
        /// </summary>
        public void GetImageData(out byte[] imageData, out int frameWidth, out int frameHeight)
        {
            frameWidth = FrameWidth;
            frameHeight = FrameHeight;
            imageData = new byte[FrameWidth * FrameHeight * 3];
            for (int i = 0; i < FrameWidth * FrameHeight; i++)
            {
                imageData[3 * i] = _pixelData[4 * i + 2];
                imageData[3 * i + 1] = _pixelData[4 * i + 1];
                imageData[3 * i + 2] = _pixelData[4 * i];
            }
        }

        /// <summary>
        /// Shades the rendering by the preset's light (TurnLightOn).
        /// </summary>
        public void EnableLighting(bool isLighting)
        {
            Renderer.EnableLighting(isLighting);
        }

        public void SetMaskBitmap(byte[] result)
        {
            Renderer.SetMaskBitmap(result);
        }

        public void RestoreMask()
        {
            Renderer.ReStoreMask();
        }
    }
}
