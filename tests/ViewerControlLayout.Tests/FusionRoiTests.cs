using Xunit;

namespace ViewerControlLayout.Tests
{
    /// <summary>
    /// Fusion ROI parts that run without WPF types. The ROI models themselves (area, pixel
    /// statistics, angle, length, point value) derive from FusionSceneObj, which holds WPF value
    /// types, so the test host cannot load them, not even their static members.
    /// </summary>
    public class FusionRoiTests
    {
        [Theory]
        [InlineData(512, 512, 11)]
        [InlineData(90, 1000, 4)]
        [InlineData(1000, 800, 13)]
        [InlineData(double.NaN, 500, 4)]
        public void LabelFontFollowsTheShorterSideOfTheCanvas(double width, double height, double fontSize)
        {
            Assert.Equal(fontSize, FontSizeSetting.GetFontSizeToFit(width, height));
        }
    }
}
