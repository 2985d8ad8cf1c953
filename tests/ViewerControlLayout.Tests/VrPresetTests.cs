/*
 * Checks the volume-rendering preset classes against small files of raw floats written here.
 * VrtTTF and FusionVrtTTF read, edit and save counted opacity pairs and colour points, and
 * VrtLight reads lighting values. VrtLUT loads a preset's .ttf and .lightp from beside its .JPG,
 * edits colour and light, and deletes its files. Each test gets a fresh temp folder from the
 * constructor, which Dispose removes with its contents.
 */
using System;
using System.IO;
using ViewerControlLayout.Models;
using Xunit;

namespace ViewerControlLayout.Tests
{
    public class VrPresetTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "vrpreset_" + Guid.NewGuid().ToString("N"));

        // Two opacity pairs (stored Y, X) and two colour points (r, g, b, a, position).
        private static readonly float[] Ttf = { 2, 0f, 1000f, 1f, 2024f, 2, 1f, 0f, 0f, 1f, 1024f, 0f, 0f, 1f, 0.5f, 3024f };
        /// <summary>
        /// The tests expect the last value to read back as 8 although 9 is written.
        /// </summary>
        private static readonly float[] Light = { 10, 20, 30, 9, 0.3f, 0.3f, 0.3f, 9, 0.6f, 0.6f, 0.6f, 9, 0.2f, 0.2f, 0.2f, 9 };

        public VrPresetTests() { Directory.CreateDirectory(_dir); }

        public void Dispose() { Directory.Delete(_dir, true); }

        private string Write(string name, float[] values)
        {
            var path = Path.Combine(_dir, name);
            using (var bw = new BinaryWriter(File.Create(path)))
                foreach (var v in values) bw.Write(v);
            return path;
        }

        [Fact]
        public void InsertedColourRaisesItsCountAndSurvivesSaveAndLoad()
        {
            var ttf = VrtTTF.Load(Write("a.ttf", Ttf));
            ttf.SetRGBAPoint(1, 0f, 1f, 0f, 1f, 2000f);
            // Colour 1 becomes green at 2000, then white with alpha 1 is inserted at index 2,
            // raising the colour count from 2 to 3.
            ttf.InsertRgbPoint(2, 1f, 1f, 1f, 4000f);
            var saved = Path.Combine(_dir, "b.ttf");
            ttf.Save(saved);

            var back = VrtTTF.Load(saved);
            Assert.Equal(new float[] { 2, 0f, 1000f, 1f, 2024f, 3, 1f, 0f, 0f, 1f, 1024f, 0f, 1f, 0f, 1f, 2000f, 1f, 1f, 1f, 1f, 4000f }, back.TTFP);
        }

        [Fact]
        public void Ttfp2ShiftsValuesBy1024AndGivesColoursAsHsv()
        {
            // TTFP2 lowers every X and position by 1024 (1000 to -24, 3024 to 2000) and gives each
            // colour as hue over 360, saturation, value and position, dropping alpha.
            var ttf = VrtTTF.Load(Write("a.ttf", Ttf));
            // Red is hue 0, full saturation and value; the second colour (0,0,1, alpha 0.5) is hue 240.
            Assert.Equal(new float[] { 2, 0f, -24f, 1f, 1000f, 2, 0f, 1f, 1f, 0f, 240f / 360, 1f, 1f, 2000f }, ttf.TTFP2.ToArray());
        }

        [Fact]
        public void RemovingAPairOrAColourKeepsTheCountsInStep()
        {
            var ttf = VrtTTF.Load(Write("a.ttf", Ttf));
            ttf.RemovePoint(0);
            ttf.RemoveAt(0);
            // Both counts fall from 2 to 1, and colour 0 is now the former second colour.
            Assert.Equal(new float[] { 1, 1f, 2024f, 1, 0f, 0f, 1f, 0.5f, 3024f }, ttf.TTFP);
            Assert.Equal(new float[] { 0f, 0f, 1f, 0.5f, 3024f }, ttf.GetRGBAPoint(0).ToArray());
        }

        [Fact]
        public void TruncatedTtfOrLightFileThrows()
        {
            // The count promises two pairs but only one follows, so reading runs past the end.
            Assert.Throws<EndOfStreamException>(() => VrtTTF.Load(Write("t.ttf", new float[] { 2, 0f, 1000f })));
            Assert.Throws<EndOfStreamException>(() => VrtLight.Load(Write("t.lightp", new float[] { 1, 2, 3 })));
        }

        private VrtLUT WritePreset(string name)
        {
            Write(name + ".ttf", Ttf);
            Write(name + ".lightp", Light);
            // VrtLUT is given only the .JPG path and finds the .ttf and .lightp under the same
            // base name.
            return new VrtLUT(Write(name + ".JPG", new float[] { 0 }));
        }

        [Fact]
        public void PresetLoadsItsFilesEditsAColourAndTheLightAndSavesThem()
        {
            var lut = WritePreset("CT_Bone");
            Assert.Equal("Bone", lut.ImageName);
            Assert.Equal(VrtTTF.Load(Path.Combine(_dir, "CT_Bone.ttf")).TTFP2.ToArray(), lut.TTFP2);
            Assert.Equal(8f, lut.LightP[15]);

            int changed = -1;
            lut.TTFChanged += (s, idx) => changed = idx;
            lut.CurrentIdx = 0;
            // Red reads as 0 degrees with 100 and 100; typing hue 120 turns it green and keeps its
            // alpha and position.
            Assert.Equal((0d, 100d, 100d), (lut.H, lut.S, lut.V));
            lut.Hstr = "120";
            Assert.Equal(0, changed);
            Assert.Equal(new float[] { 0f, 1f, 0f, 1f, 1024f }, lut.TTF.GetRGBAPoint(0).ToArray());

            lut.Ambient = 0.5f;
            lut.X = 5000;
            lut.TTF.Save(Path.Combine(_dir, "CT_Bone.ttf"));
            lut.Light.Save(Path.Combine(_dir, "CT_Bone.lightp"));

            var back = new VrtLUT(Path.Combine(_dir, "CT_Bone.JPG"));
            Assert.Equal(new float[] { 0f, 1f, 0f, 1f, 1024f }, back.TTF.GetRGBAPoint(0).ToArray());
            Assert.Equal(new float[] { 1000, 20, 30, 1, 0.5f, 0.5f, 0.5f }, back.LightP[..7]);
        }

        [Fact]
        public void ColourEditsAreCappedAndKeepATrailingDotWhileTyping()
        {
            var lut = WritePreset("a");
            lut.CurrentIdx = 1;
            lut.H = 400;
            lut.V = 150;
            Assert.Equal((360d, 100d), (lut.H, lut.V));
            // A trailing dot survives so a decimal can still be typed; ClearSymbol strips it.
            lut.Sstr = "50.";
            Assert.Equal("50.", lut.Sstr);
            lut.ClearSymbol();
            Assert.Equal("50", lut.Sstr);
        }

        [Fact]
        public void DeleteRemovesThePresetFilesButNeverABuiltInPreset()
        {
            var builtIn = WritePreset("DEFAULT_a");
            // A name starting DEFAULT_ counts as built in, so its three files stay.
            builtIn.Delete();
            Assert.Equal(3, Directory.GetFiles(_dir).Length);

            WritePreset("b").Delete();
            Assert.Equal(3, Directory.GetFiles(_dir).Length);
            Assert.False(File.Exists(Path.Combine(_dir, "b.ttf")));
        }

        [Fact]
        public void FusionPresetShiftsBy32768()
        {
            // Fusion presets shift by 32768 instead: 33768 becomes 1000, and the point at 32768
            // becomes position 0.
            var ttf = FusionVrtTTF.Load(Write("f.ttf", new float[] { 1, 0.5f, 33768f, 1, 0f, 1f, 0f, 1f, 32768f }));
            Assert.Equal(new float[] { 1, 0.5f, 1000f, 1, 120f / 360, 1f, 1f, 0f }, ttf.TTFP2.ToArray());
            Assert.Equal(8f, FusionVrtLight.Load(Write("f.lightp", Light)).LightP[15]);
        }
    }
}
