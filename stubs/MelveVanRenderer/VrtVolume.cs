// Plain stand-in for the MelveVanRenderer volume renderer: VrtVolume, a volume rendering whose
// transfer function (positions in modality units, as VrtTTF.TTFP2 gives them) the window drag
// shifts with Apply. The viewer's own volume class derives from it to show the frames.
using System;
using System.Linq;

namespace MelveVanRenderer
{
    public class VrtVolume
    {
        private float[] _ttfp;

        public Volume Data { get; }
        public Vrt Renderer { get; }
        public int FrameWidth { get; }
        public int FrameHeight { get; }

        public VrtVolume(Volume volume, int frameWidth, int frameHeight, float[] ttfp)
        {
            Data = volume;
            FrameWidth = frameWidth;
            FrameHeight = frameHeight;
            Renderer = Vrt.Create(volume, (uint)frameWidth, (uint)frameHeight, ttfp);
            SetTTF(ttfp);
        }

        /// <summary>Loads a transfer function: [n, (opacity, position) x n, m, (h, s, v, position) x m].</summary>
        public void SetTTF(float[] ttfp)
        {
            _ttfp = ttfp.ToArray();
            // Positions go from modality units to the renderer's raw domain, one table entry per raw value.
            Renderer.SetTTFdata(new TTF(MapPositions(_ttfp, Data.ValueToRaw), short.MinValue, short.MaxValue, 65536, true));
        }

        /// <summary>Shifts every opacity and colour position by delta modality units.</summary>
        public void Apply(double delta) => SetTTF(MapPositions(_ttfp, p => p + (float)delta));

        private static float[] MapPositions(float[] ttfp, Func<float, float> map)
        {
            var r = ttfp.ToArray();
            int n = (int)r[0], m0 = 1 + 2 * n;
            for (int i = 0; i < n && 2 + 2 * i < r.Length; i++) r[2 + 2 * i] = map(r[2 + 2 * i]);
            for (int j = 0; m0 < r.Length && j < (int)r[m0] && m0 + 4 + 4 * j < r.Length; j++) r[m0 + 4 + 4 * j] = map(r[m0 + 4 + 4 * j]);
            return r;
        }

        /// <summary>The current frame, BGRA.</summary>
        public void GetImageData(ref byte[] imageData) => Renderer.GetImageData(ref imageData);
    }
}
