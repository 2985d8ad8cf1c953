using System;
using System.IO;
using System.Linq;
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
    }
}
