/*
 * Checks the colour helpers. HSVColor.FromColor turns an RGB colour into a hue in degrees, with
 * saturation and value on a 0 to 100 scale. ColorUtil.HsvToRgb turns those back into channels from
 * 0 to 1, wrapping the hue and handling black and grey.
 */
using System.Drawing;
using Xunit;

namespace ViewerControlLayout.Tests
{
    public class ColorTests
    {
        [Fact]
        public void RgbToHsvAndBackGivesTheSameColour()
        {
            var hsv = HSVColor.FromColor(Color.FromArgb(255, 128, 0));
            // For orange 255,128,0 the hue is 60 × 128 / 255 ≈ 30.1176, compared here to 2 decimal
            // places.
            Assert.Equal(30.12, hsv.Hue, 2);
            Assert.Equal(100, hsv.Saturation);
            Assert.Equal(100, hsv.Value);

            ColorUtil.HsvToRgb(hsv.Hue, hsv.Saturation, hsv.Value, out var r, out var g, out var b);
            // The channels come back from 0 to 1, so each is scaled by 255 and rounded before
            // being compared with the input.
            Assert.Equal(255, (int)System.Math.Round(r * 255));
            Assert.Equal(128, (int)System.Math.Round(g * 255));
            Assert.Equal(0, (int)System.Math.Round(b * 255));
        }

        [Fact]
        public void BlackHasZeroSaturationInsteadOfDividingByZero()
        {
            var black = HSVColor.FromColor(Color.Black);
            Assert.Equal(0, black.Saturation);
            Assert.Equal(0, black.Value);
        }

        [Fact]
        public void HueOutsideZeroTo360IsWrapped()
        {
            // -120 wraps to 240, which is pure blue; 480 below wraps to 120, which is pure green.
            ColorUtil.HsvToRgb(-120, 100, 100, out var r, out var g, out var b);
            Assert.Equal(new[] { 0d, 0d, 1d }, new[] { r, g, b });
            ColorUtil.HsvToRgb(480, 100, 100, out r, out g, out b);
            Assert.Equal(new[] { 0d, 1d, 0d }, new[] { r, g, b });
        }

        [Fact]
        public void ZeroValueIsBlackAndZeroSaturationIsGreyWhateverTheHue()
        {
            ColorUtil.HsvToRgb(200, 100, 0, out var r, out var g, out var b);
            Assert.Equal(new[] { 0d, 0d, 0d }, new[] { r, g, b });
            ColorUtil.HsvToRgb(200, 0, 40, out r, out g, out b);
            Assert.Equal(new[] { 0.4, 0.4, 0.4 }, new[] { r, g, b });
        }
    }
}
