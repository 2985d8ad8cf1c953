using System.Linq;
using Dicom.Imaging;
using Dicom.IO;
using Xunit;

namespace ViewerControlLayout.Tests
{
    public class SceneTests
    {
        [Fact]
        public void SharpenClampsBrightAndDarkEdgesInsteadOfWrappingThem()
        {
            // A 5x3 grey image of 100 with one bright (250) and one dark (0) pixel in the middle row.
            var grey = new[] { 100, 100, 100, 100, 100, 100, 250, 100, 0, 100, 100, 100, 100, 100, 100 };
            var pixels = new PinnedIntArray(grey.Length);
            for (var i = 0; i < grey.Length; i++) pixels.Data[i] = new Color32(255, (byte)grey[i], (byte)grey[i], (byte)grey[i]).Value;

            // PixelHelper is internal to the library.
            typeof(DicomInfo).Assembly.GetType("ViewerControlLayout.PixelHelper")
                .GetMethod("Sharp", new[] { typeof(int), typeof(int), typeof(PinnedIntArray) })
                .Invoke(null, new object[] { 5, 3, pixels });

            // 9 * 250 - 800 = 1450 stays white, 9 * 100 - 850 = 50, 9 * 0 - 800 stays black.
            Assert.Equal(new[] { 100, 255, 50, 0, 100 }, pixels.Data.Skip(5).Take(5).Select(p => (int)new Color32(p).B));
        }
    }
}
