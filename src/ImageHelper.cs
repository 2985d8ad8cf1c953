/*
 * Turns DICOM files, DICOM datasets and encoded image bytes into WPF bitmaps, reads one tag string
 * from a DICOM file, and renders a UI element to a bitmap or an image file. The three
 * GenerateBitmap overloads do not throw when loading or decoding fails; instead each returns a
 * blank 40×40 Gray8 image. The two element renderers first lay the element out at the requested
 * pixel size. They then set the thickness of the first Border that FindVisualChildren returns to
 * zero, and draw the element at 96 DPI.
 */
namespace ViewerControlLayout
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    using Dicom;
    using Dicom.Imaging;

    using Size = System.Windows.Size;

    public class ImageHelper
    {
        public static WriteableBitmap GenerateBitmap(string filename)
        {
            try
            {
                var file = DicomFile.Open(filename);

                var image = new DicomImage(file.Dataset);
                image.ShowOverlays = true;

                // Only frame 0 is rendered, so a multi-frame file shows its first frame.
                return image.RenderImage(0).AsWriteableBitmap();
            }
            catch
            {
                // The fallback is 1600 zero bytes, which make 40 rows of 40 one-byte Gray8 pixels
                // with a stride of 40: a black square.
                var pixels = new byte[1600];
                BitmapSource source = BitmapSource.Create(40, 40, 96, 96, PixelFormats.Gray8, null, pixels, 40);
                return new WriteableBitmap(source);
            }
        }

        public static BitmapSource GenerateBitmap(DicomDataset dicom)
        {
            try
            {
                var image = new DicomImage(dicom);
                image.ShowOverlays = true;

                return image.RenderImage(0).AsWriteableBitmap();
            }
            catch
            {
                var pixels = new byte[1600];
                BitmapSource source = BitmapSource.Create(40, 40, 96, 96, PixelFormats.Gray8, null, pixels, 40);
                return new WriteableBitmap(source);
            }
        }

        public static BitmapSource GenerateBitmap(Byte[] imageBytes)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(imageBytes))
                {
                    BitmapImage bimg = new BitmapImage();
                    bimg.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the image stays usable
                    // after the using block disposes the MemoryStream.
                    bimg.CacheOption = BitmapCacheOption.OnLoad;
                    bimg.StreamSource = ms;
                    bimg.EndInit();
                    // Freezing makes the bitmap read-only, so threads other than the one that
                    // created it can use it.
                    bimg.Freeze();
                    return bimg;
                }

            }
            catch
            {
                var pixels = new byte[1600];
                BitmapSource source = BitmapSource.Create(40, 40, 96, 96, PixelFormats.Gray8, null, pixels, 40);
                // Unlike the other overloads, this fallback returns the plain BitmapSource rather
                // than wrapping it in a WriteableBitmap.
                return source;
            }
            
        }


        /// <summary>
        /// The file is opened and parsed again on each call.
        /// </summary>
        public static string Get(string filename, DicomTag tag)
        {
            var file = DicomFile.Open(filename);
            return file.Dataset.GetString(tag);
        }
        /// <summary>
        /// UIElement类型转换为Bitmap 
        /// </summary>
        /// <param name="element">UI元素</param>
        /// <param name="pixelWidth">UI元素实际宽度</param>
        /// <param name="pixelHeight">UI元素实际高度</param>
        /// <returns></returns>
        public static RenderTargetBitmap ToBitmap(UIElement element, int pixelWidth, int pixelHeight)
        {
            // Measure and then Arrange give the element a layout at the target size, so Render can
            // draw it even if it was never shown in a window.
            element.Measure(new Size(pixelWidth, pixelHeight));
            element.Arrange(new Rect(new Size(pixelWidth, pixelHeight)));

            var border = element.FindVisualChildren<Border>();
            // Only the first Border gets zero thickness, and that change stays on the element
            // after the call returns.
            if (border.Count() != 0)
                border.FirstOrDefault().BorderThickness = new Thickness(0);
            // At 96 DPI one device-independent unit equals one pixel, so the bitmap is exactly
            // pixelWidth by pixelHeight.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96,
                PixelFormats.Pbgra32);
            bitmap.Render(element);
            return bitmap;
        }
        /// <summary>
        /// UIElement类型转换图片
        /// </summary>
        /// <param name="element">UI元素</param>
        /// <param name="pixelWidth">UI元素实际宽度</param>
        /// <param name="pixelHeight">UI元素实际高度</param>
        /// <param name="type">保存的图片类型</param>
        /// <param name="outputPath">输出的路径</param>
        public static void SaveUIAsPicture(UIElement element, int pixelWidth, int pixelHeight, String type, String outputPath = "")
        {
            element.Measure(new Size(pixelWidth, pixelHeight));
            element.Arrange(new Rect(new Size(pixelWidth, pixelHeight)));

            var border = element.FindVisualChildren<Border>();
            if (border.Count() != 0)
                border.FirstOrDefault().BorderThickness = new Thickness(0);
            RenderTargetBitmap bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96,
                PixelFormats.Pbgra32);
            bitmap.Render(element);
            // BMP is the default, so a type value the switch does not list, such as "JPG",
            // produces a BMP.
            BitmapEncoder encoder = new BmpBitmapEncoder();
            switch (type.ToUpper())
            {
                case "BMP":
                    encoder = new BmpBitmapEncoder();
                    break;
                case "GIF":
                    encoder = new GifBitmapEncoder();
                    break;
                case "JPEG":
                    encoder = new JpegBitmapEncoder();
                    break;
                case "PNG":
                    encoder = new PngBitmapEncoder();
                    break;
                case "TIF":
                case "TIFF":
                    encoder = new TiffBitmapEncoder();
                    break;
            }
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // For a bare file name the directory part is empty, so no directory is created and the
            // path resolves against the working directory.
            var directoryName = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }

            //带文件名 
            using (FileStream stream = File.Create(outputPath))
            {
                // File.Create overwrites any existing file at outputPath.
                encoder.Save(stream);
            }

        }

        /// <summary>
        /// Encodes the source to BMP in memory, loads that data through System.Drawing, and writes
        /// the file as JPEG.
        /// </summary>
        private void BitmapSourceToSave(BitmapSource imageSource, string path)
        {
            MemoryStream stream = new MemoryStream();
            BitmapEncoder encoder = new BmpBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(imageSource));
            encoder.Save(stream);

            Bitmap bitmap = new Bitmap(stream);

            stream.Flush();
            stream = new MemoryStream();

            bitmap.Save(path, ImageFormat.Jpeg);
            stream = null;
        }
    }
}
