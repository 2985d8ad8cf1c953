/*
 * A placeholder fusion volume. Render shows a black 512×512 8-bit gray image in the active scene
 * and disables the viewer's 3D viewport and slider. Every other member ignores its input, so
 * switching to this volume leaves no render state behind.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelveVanRenderer;
using ViewerControlLayout.ROIModels;
using ViewerControlLayout.Views;

namespace ViewerControlLayout
{
    class FusionEmptyVolume : FusionIVolume
    {
        public Volume Data { get; }

        public FusionEmptyVolume(Volume volume)
        {
            Data = volume;
        }

        public void ApplyWindowing(double windowWidth, double windowLevel)
        {
        }        

        public void Render(FusionViewerCell cell)
        {
            // A new byte array is all zeros, so the Gray8 image is black; the stride of 512 means
            // one byte per pixel in each row.
            byte[] data = new byte[512 * 512];
            var source = BitmapSource.Create(512, 512, 96, 96, PixelFormats.Gray8, null, data, 512);
            // The image is wrapped in a WriteableBitmap before display, the same bitmap type the
            // other fusion volumes pass to DisplayImageSource.
            cell.ActiveScene.DisplayImageSource(new WriteableBitmap(source));

            var containerControl = cell.GetViewer();
            containerControl?.DisableViewport3D();
            containerControl?.DisableSlider();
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
    }
}
