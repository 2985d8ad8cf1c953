// Plain stand-in for the MelveVanRenderer volume renderer: Mip (maximum or minimum intensity
// projection as 16-bit raw values), Vrt (front-to-back compositing through a TTF colour and
// opacity table, BGRA) and Ssd (first voxel at or above the isosurface value, grey shaded by its
// gradient, BGRA), all cast by VolumeRenderer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MelveVanRenderer
{
    public class Mip : VolumeRenderer
    {
        private uint _mode;
        private short[] _last;

        private Mip(Volume volume, uint width, uint height, uint mode) : base(volume, width, height) => _mode = mode;

        /// <summary>mode 0: maximum intensity projection, 1: minimum (MinIP).</summary>
        public static Mip Create(Volume volume, uint width, uint height, uint mode) => new Mip(volume, width, height, mode);

        public Volume MipVolume => Vol;

        public void SetMode(uint mode) => _mode = mode;

        /// <summary>Little-endian signed 16-bit raw values (stored - 32768 unsigned, stored signed), -32768 where no ray hits.</summary>
        public void GetRawData(ref byte[] rawData)
        {
            var image = _last = new short[W * H];
            byte[] buffer = rawData;
            RenderFrame(ref buffer, 2, (voxels, n, offset) =>
            {
                int best = n == 0 ? short.MinValue : Vol.Raw(voxels[0]);
                for (int k = 1; k < n; k++)
                {
                    int raw = Vol.Raw(voxels[k]);
                    if (_mode == 1 ? raw < best : raw > best) best = raw;
                }
                short value = (short)best;
                image[offset / 2] = value;
                buffer[offset] = (byte)value;
                buffer[offset + 1] = (byte)(value >> 8);
            });
            rawData = buffer;
        }

        /// <summary>Histogram of the last projection (rendered now if none yet): 256 bins as (raw value, count).</summary>
        public List<Vector> GetInst()
        {
            if (_last == null) { byte[] rawData = null; GetRawData(ref rawData); }
            int min = _last.Min(v => (int)v), max = _last.Max(v => (int)v);
            double width = Math.Max(1, (max - min + 1) / 256.0);
            var counts = new int[256];
            foreach (short v in _last) counts[Math.Min(255, (int)((v - min) / width))]++;
            return counts.Select((c, i) => new Vector(min + (i + 0.5) * width, c)).ToList();
        }
    }

    public class Vrt : VolumeRenderer
    {
        private TTF _ttf;

        private Vrt(Volume volume, uint width, uint height) : base(volume, width, height) { }

        /// <summary>ttfp as in TTF, positions in the raw domain over its whole range until SetTTFdata.</summary>
        public static Vrt Create(Volume volume, uint width, uint height, float[] ttfp)
            => new Vrt(volume, width, height) { _ttf = new TTF(ttfp, short.MinValue, short.MaxValue, 65536, true) };

        public void SetTTFdata(TTF ttf) => _ttf = ttf ?? _ttf;

        private bool _lighting;
        private float[] _light;

        /// <summary>When on, each sample is shaded by its gradient with the light of SetLightParam.</summary>
        public void EnableLighting(bool on) => _lighting = on;

        /// <summary>16 floats: 0-2 light position (view axes), 4-6 ambient, 8-10 diffuse, 12-14 specular (0..1).</summary>
        public void SetLightParam(float[] lightP) => _light = lightP;

        /// <summary>BGRA, opaque, composited front to back on black.</summary>
        public void GetImageData(ref byte[] imageData)
        {
            byte[] buffer = imageData;
            double relStep = SampleStepRatio();
            float[] lp = _lighting ? (_light ?? new float[] { 0, 0, 1, 0, 0.3f, 0.3f, 0.3f, 0, 0.7f, 0.7f, 0.7f, 0, 0.2f, 0.2f, 0.2f, 0 }) : null;
            double[] l = null;
            if (lp != null)
            {
                l = new double[3];
                for (int c = 0; c < 3; c++) l[c] = lp[0] * Ex[c] + lp[1] * Ey[c] + lp[2] * Ez[c];
                double len = Math.Sqrt(Dot(l, l));
                l = len > 0 ? new[] { l[0] / len, l[1] / len, l[2] / len } : Ez;
            }
            RenderFrame(ref buffer, 4, (voxels, n, offset) =>
            {
                double r = 0, g = 0, b = 0, acc = 0;
                for (int k = 0; k < n && acc < 0.98; k++)
                {
                    int i = _ttf.Index(Vol.Raw(voxels[k]));
                    double a = _ttf.A[i];
                    if (a <= 0) continue;
                    a = 1 - Math.Pow(1 - Math.Min(a, 0.999), relStep);
                    double w = (1 - acc) * a;
                    if (lp != null)
                    {
                        double d = Math.Abs(Dot(Ssd.Gradient(Vol, voxels[k]), l)), sp = 255 * Math.Pow(d, 20);
                        r += w * (_ttf.R[i] * (lp[4] + lp[8] * d) + lp[12] * sp);
                        g += w * (_ttf.G[i] * (lp[5] + lp[9] * d) + lp[13] * sp);
                        b += w * (_ttf.B[i] * (lp[6] + lp[10] * d) + lp[14] * sp);
                    }
                    else { r += w * _ttf.R[i]; g += w * _ttf.G[i]; b += w * _ttf.B[i]; }
                    acc += w;
                }
                buffer[offset] = (byte)Math.Min(255, b);
                buffer[offset + 1] = (byte)Math.Min(255, g);
                buffer[offset + 2] = (byte)Math.Min(255, r);
                buffer[offset + 3] = 255;
            });
            imageData = buffer;
        }

        // Opacities are per in-plane pixel spacing; a longer step lets more through.
        private double SampleStepRatio()
        {
            BeginFrame();
            return SampleStep / Vol.SpacingX;
        }
    }

    public class Ssd : VolumeRenderer
    {
        private float _iso;

        private Ssd(Volume volume, uint width, uint height, float isoValue) : base(volume, width, height) => _iso = isoValue;

        /// <summary>isoValue in modality units (HU for CT).</summary>
        public static Ssd Create(Volume volume, uint width, uint height, float isoValue) => new Ssd(volume, width, height, isoValue);

        public Volume volume => Vol;

        public void SetIsosurfaceValue(int isoValue) => _iso = isoValue;

        /// <summary>BGRA grey surface, lit from the viewer; black where no voxel reaches the value.</summary>
        public void GetImageData(ref byte[] imageData)
        {
            byte[] buffer = imageData;
            RenderFrame(ref buffer, 4, (voxels, n, offset) =>
            {
                int hit = -1;
                for (int k = 0; k < n && hit < 0; k++)
                    if (Vol.Value(voxels[k]) >= _iso) hit = voxels[k];
                byte grey = hit < 0 ? (byte)0 : (byte)(255 * (0.15 + 0.85 * Math.Abs(Dot(Gradient(Vol, hit), Ez))));
                buffer[offset] = buffer[offset + 1] = buffer[offset + 2] = grey;
                buffer[offset + 3] = 255;
            });
            imageData = buffer;
        }

        /// <summary>Unit gradient (modality values, central differences in mm) at a voxel index.</summary>
        internal static double[] Gradient(Volume v, int i)
        {
            int x = i % v.Width, y = i / v.Width % v.Height, z = i / (v.Width * v.Height), plane = v.Width * v.Height;
            double D(int pos, int size, int stride, double spacing)
                => (v.Value(pos < size - 1 ? i + stride : i) - v.Value(pos > 0 ? i - stride : i)) / (2 * spacing);
            var g = new[] { D(x, v.Width, 1, v.SpacingX), D(y, v.Height, v.Width, v.SpacingY), D(z, v.Depth, plane, v.SpacingZ) };
            double len = Math.Sqrt(Dot(g, g));
            return len > 0 ? new[] { g[0] / len, g[1] / len, g[2] / len } : new double[] { 0, 0, 1 };
        }
    }

    /// <summary>
    /// Transfer function table. ttfp: [n, (opacity, position) x n, m, (h, s, v, position) x m]
    /// (r, g, b instead of h, s, v when isHsv is false; all 0..1). The table has count entries
    /// spread over minValue..maxValue of the raw domain; values outside take the end entries.
    /// </summary>
    public class TTF
    {
        public float[] Points { get; }
        public int MinValue { get; }
        public short MaxValue { get; }
        public int Count { get; }
        internal readonly double[] R, G, B, A;

        public TTF(float[] ttfp, int minValue, short maxValue, int count, bool isHsv)
        {
            Points = ttfp ?? new float[0];
            MinValue = minValue; MaxValue = maxValue; Count = Math.Max(2, count);
            int n = Points.Length > 0 ? (int)Points[0] : 0, m0 = 1 + 2 * n;
            int m = Points.Length > m0 ? (int)Points[m0] : 0;
            var opacity = Enumerable.Range(0, n).Where(i => 2 + 2 * i < Points.Length)
                .Select(i => (pos: Points[2 + 2 * i], val: new double[] { Points[1 + 2 * i] })).OrderBy(p => p.pos).ToList();
            var colour = Enumerable.Range(0, m).Where(j => m0 + 4 + 4 * j < Points.Length)
                .Select(j => (pos: Points[m0 + 4 + 4 * j], val: new double[] { Points[m0 + 1 + 4 * j], Points[m0 + 2 + 4 * j], Points[m0 + 3 + 4 * j] }))
                .OrderBy(p => p.pos).ToList();
            R = new double[Count]; G = new double[Count]; B = new double[Count]; A = new double[Count];
            for (int k = 0; k < Count; k++)
            {
                double value = minValue + (double)k * (maxValue - minValue) / (Count - 1);
                A[k] = opacity.Count > 0 ? Math.Max(0, Math.Min(1, Interpolate(opacity, value)[0])) : (double)k / (Count - 1);
                double[] c = colour.Count > 0 ? Interpolate(colour, value) : new double[] { 0, 0, 1 };
                double[] rgb = isHsv || colour.Count == 0 ? HsvToRgb(c[0], c[1], c[2]) : c;
                R[k] = 255 * rgb[0]; G[k] = 255 * rgb[1]; B[k] = 255 * rgb[2];
            }
        }

        internal int Index(int raw)
        {
            double k = (raw - MinValue) * (double)(Count - 1) / Math.Max(1, MaxValue - MinValue);
            return (int)Math.Max(0, Math.Min(Count - 1, Math.Round(k)));
        }

        private static double[] Interpolate(List<(float pos, double[] val)> points, double x)
        {
            if (x <= points[0].pos) return points[0].val;
            for (int i = 1; i < points.Count; i++)
                if (x <= points[i].pos)
                {
                    double t = (x - points[i - 1].pos) / Math.Max(1e-9, points[i].pos - points[i - 1].pos);
                    return points[i].val.Select((v, c) => points[i - 1].val[c] + t * (v - points[i - 1].val[c])).ToArray();
                }
            return points[points.Count - 1].val;
        }

        private static double[] HsvToRgb(double h, double s, double v)
        {
            h = (h - Math.Floor(h)) * 6;
            int sector = (int)h % 6;
            double f = h - Math.Floor(h), p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
            switch (sector)
            {
                case 0: return new[] { v, t, p };
                case 1: return new[] { q, v, p };
                case 2: return new[] { p, v, t };
                case 3: return new[] { p, q, v };
                case 4: return new[] { t, p, v };
                default: return new[] { v, p, q };
            }
        }
    }
}
