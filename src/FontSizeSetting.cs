using System;
using System.Linq;

namespace ViewerControlLayout
{
    /// <summary>
    /// The font size of the graphics labels for the size of the canvas they are drawn on.
    /// </summary>
    public static class FontSizeSetting
    {
        // The cell sizes at which the ruler's text grows one point (FusionRulerControlViewModel.AdjustTextFontSize).
        private static readonly double[] Steps = { 100, 130, 150, 200, 250, 300, 400, 600, 800 };

        /// <summary>
        /// 4 when the shorter side is under 100, one point more for each step reached, 13 from 800;
        /// an unsized canvas (NaN) gives 4.
        /// </summary>
        public static double GetFontSizeToFit(double width, double height)
        {
            double side = Math.Min(width, height);
            return 4 + Steps.Count(step => side >= step);
        }
    }
}
