/*
 * Applies a 3×3 box blur or a 3×3 sharpening filter in place to a pinned array of 32-bit color
 * pixels, treating the image as grayscale. Each public method copies the blue channel of every
 * pixel into an int array and passes it to the private filter of the same name. It then writes the
 * result back as opaque gray. The copy loops run rows in parallel; each row touches only its own
 * slice of the arrays.
 */
namespace ViewerControlLayout
{
    using System;
    using System.Threading.Tasks;

    using Dicom.Imaging;
    using Dicom.IO;

    internal class PixelHelper
    {
        public static void Smooth(int width, int height, PinnedIntArray pixels)
        {
            var original = new int[width * height];

            Parallel.For(
                0,
                height,
                h =>
                    {
                        var offset = h * width;
                        for (var w = 0; w < width; w++)
                        {
                            // Only blue is read, so the red and green of color input are lost.
                            original[offset + w] = new Color32(pixels.Data[offset + w]).B;
                        }
                    });

            var smooth = Smooth(width, height, original);

            Parallel.For(
                0,
                height,
                h =>
                    {
                        var offset = h * width;
                        for (var w = 0; w < width; w++)
                        {
                            var s = new Color32(smooth[offset + w]).B;
                            // Alpha 255 makes the output fully opaque whatever the input alpha
                            // was.
                            pixels.Data[offset + w] = new Color32(255, s, s, s).Value;
                        }
                    });
        }

        public static void Sharp(int width, int height, PinnedIntArray pixels)
        {
            var original = new int[width * height];

            Parallel.For(
                0,
                height,
                h =>
                    {
                        var offset = h * width;
                        for (var w = 0; w < width; w++)
                        {
                            original[offset + w] = new Color32(pixels.Data[offset + w]).B;
                        }
                    });

            var sharp = Sharp(width, height, original);

            Parallel.For(
                0,
                height,
                h =>
                    {
                        var offset = h * width;
                        for (var w = 0; w < width; w++)
                        {
                            // Sharp sums are clamped to 0..255, so 300 stays white and -10 black.
                            var s = (byte)Math.Max(0, Math.Min(255, sharp[offset + w]));
                            pixels.Data[offset + w] = new Color32(255, s, s, s).Value;
                        }
                    });
        }

        private static int[] Smooth(int width, int height, int[] original)
        {
            var smooth = new int[width * height];
            // Starting from a copy leaves the one-pixel border unchanged, because the loops skip
            // the first and last rows and columns. An image under 3 pixels wide or high comes back
            // unchanged.
            original.CopyTo(smooth, 0);

            // 表面平滑矩阵(3X3)
            var matrix = new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1 };

            // 图片矩阵和表面平滑矩阵求积
            for (var h = 1; h < height - 1; h++)
            {
                for (var w = 1; w < width - 1; w++)
                {
                    var matrixIndex = 0;
                    var sum = 0;
                    for (var i = -1; i <= 1; i++)
                    {
                        for (var j = -1; j <= 1; j++)
                        {
                            var g = original[(h + i) * width + w + j];
                            sum += g * matrix[matrixIndex++];
                        }
                    }
                    // All nine weights are 1, so this is the mean of the 3×3 neighbourhood,
                    // truncated: eight 10s and one 12 sum to 92, which gives 10.
                    smooth[h * width + w] = sum / 9;
                }
            }

            return smooth;
        }

        private static int[] Sharp(int width, int height, int[] original)
        {
            var sharp = new int[width * height];
            original.CopyTo(sharp, 0);

            // 锐化矩阵(3X3)
            var matrix = new[] { -1, -1, -1, -1, 9, -1, -1, -1, -1 };

            // 图片矩阵和锐化矩阵求积
            for (var h = 1; h < height - 1; h++)
            {
                for (var w = 1; w < width - 1; w++)
                {
                    var matrixIndex = 0;
                    var sum = 0;
                    for (var i = -1; i <= 1; i++)
                    {
                        for (var j = -1; j <= 1; j++)
                        {
                            var g = original[(h + i) * width + w + j];
                            sum += g * matrix[matrixIndex++];
                        }
                    }
                    // The weights sum to 1, so flat areas keep their value, while edges overshoot.
                    // For example, a centre of 100 among eight neighbours of 90 gives 900 - 720 =
                    // 180.
                    sharp[h * width + w] = sum;
                }
            }

            return sharp;
        }
    }
}
