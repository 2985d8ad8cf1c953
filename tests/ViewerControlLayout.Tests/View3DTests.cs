using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ConsWinSubDicomDisplayUC;
using Xunit;

namespace ViewerControlLayout.Tests
{
    public class View3DTests
    {
        /// <summary>
        /// Display() loads the first preset of data/lut/DEFAULT one folder above the program; the
        /// shipped one must be there and read as VrtTTF and VrtLight read presets.
        /// </summary>
        [Fact]
        public void DefaultVrPresetIsShippedBesideTheProgramAndReads()
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "..", "data", "lut", "DEFAULT");
            var lut = new VrtLUT(Directory.GetFiles(folder, "*jpg").Single());

            float[] ttfp = lut.TTFP2;
            int pairs = (int)ttfp[0], colours = (int)ttfp[1 + 2 * pairs];
            Assert.Equal(2 + 2 * pairs + 4 * colours, ttfp.Length);
            // Opacity starts at 0 for air and rises over the positions, which are in HU.
            Assert.Equal(0f, ttfp[1]);
            Assert.Equal(-1000f, ttfp[2]);
            Assert.True(ttfp[2 * pairs - 1] > 0);
            Assert.Equal(16, lut.LightP.Length);
        }

        /// <summary>
        /// The tool toggles act as one radio group: checking one unchecks the rest, and unchecking
        /// goes back to the browse tool (the Default state the 3D view model sets).
        /// </summary>
        [Fact]
        public void CheckingAToolUnchecksTheOthersAndUncheckingGoesBackToBrowse()
        {
            var selector = new InteractorSelectorViewModel();
            selector.IsCheckedZoom = true;
            Assert.True(selector.IsCheckedZoom);
            Assert.False(selector.IsCheckedPan);
            Assert.False(selector.IsCheckedDefault);

            selector.IsCheckedZoom = false;
            Assert.True(selector.IsCheckedDefault);
            Assert.Equal(MouseEventState.Default, selector.CurrentInteractor);
        }

        /// <summary>
        /// Circle, polygon and curve are the ellipse, polyline and freehand tools, and are notified
        /// with the others.
        /// </summary>
        [Fact]
        public void CirclePolygonAndCurveSelectTheToolsTheCommandsSend()
        {
            var selector = new InteractorSelectorViewModel();
            var changed = new List<string>();
            selector.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            selector.IsCheckedEllipse = true;
            Assert.True(selector.IsCheckedCircle);
            Assert.Contains("IsCheckedCircle", changed);

            selector.IsCheckedPolygon = true;
            Assert.Equal(MouseEventState.DrawPolygon, selector.CurrentInteractor);
            Assert.True(selector.IsCheckedPolyline);

            selector.IsCheckedCurve = true;
            Assert.Equal(MouseEventState.AreaMeasure, selector.CurrentInteractor);
            Assert.True(selector.IsCheckedFreehand);
            Assert.False(selector.IsCheckedCircle);
        }
    }
}
