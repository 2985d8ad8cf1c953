/*
 * Surface rendering for a fusion cell. The engine is created with the volume's window level.
 * Render pulls a BGRA frame, writes it into a reused bitmap and shows it, enabling the 3D viewport
 * and slider. Only the matrix Rotate and SetIsosurfaceValue reach the engine; windowing, the
 * two-point drag rotate, scaling, plane count and resolution are ignored.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using MelveVanRenderer;
using ViewerControlLayout.ROIModels;

namespace ViewerControlLayout
{
    /// <summary>
    /// Fusion surface rendering; created for every volume by the factory.
    /// </summary>
    public class FusionSsdVolume : FusionIVolume
    {
        private Ssd _ssd;
        private uint _frameWidth;
        private uint _frameHeight;
        private byte[] _pixelData;
        private WriteableBitmap _ssdWriteBitmap;
        private Int32Rect _rect;

        public Volume Data { get; }

        public FusionSsdVolume(Volume vol, int frameWidth, int frameHeight)
        {
            Data = vol;
            // The window level is read from the volume once, at creation; later ApplyWindowing
            // calls do not change it.
            _ssd = Ssd.Create(vol, (uint)frameWidth, (uint)frameHeight, vol.WindowLevel);
            _frameWidth = (uint)frameWidth;
            _frameHeight = (uint)frameHeight;
            _pixelData = new byte[_frameWidth * _frameHeight * 4];

            _ssdWriteBitmap = new WriteableBitmap(frameWidth, frameHeight, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            _rect = new Int32Rect(0, 0, frameWidth, frameHeight);
        }

        public void ApplyWindowing(double windowWidth, double windowLevel)
        {
        }

        public void Render(FusionViewerCell cell)
        {
            // The engine fills the buffer in place, and the same bitmap instance is rewritten and
            // redisplayed on every render.
            _ssd.GetImageData(ref _pixelData);

            _ssdWriteBitmap.WritePixels(_rect, _pixelData, (int)_frameWidth * 4, 0);
            cell.ActiveScene.DisplayImageSource(_ssdWriteBitmap);

            var containerControl = cell.GetViewer();
            containerControl?.EnableViewport3D();
            containerControl?.EnableSlider();
        }

        public void Rotate(float fFrmX, float fFrmY, float fToX, float fToY)
        {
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

        /// <summary>
        /// Nothing is redrawn here; the new surface appears on the next Render.
        /// </summary>
        public void SetIsosurfaceValue(int isoValue)
        {
            _ssd.SetIsosurfaceValue(isoValue);
        }
    }
}
