// Plain stand-in for the MelveVanRenderer volume renderer: the shared orthographic ray caster
// behind Mip, Vrt and Ssd. It keeps the view the callers set (rotation step or absolute matrix,
// arcball drag, orientation preset, scale, plane count, resolution, cut mask) and walks one ray
// per frame pixel through the volume, nearest voxel per sample.
using System;
using System.Collections;

namespace MelveVanRenderer
{
    public abstract class VolumeRenderer : IDisposable
    {
        protected Volume Vol;
        protected readonly int W, H;
        // View rotation, column-vector convention (view = R * model), row-major 3x3.
        private double[] _rot = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        private double _scale = 1;
        private uint _planes;
        private Resolution _resolution = Resolution.High;
        private BitArray _cut;
        // Frame set up by BeginFrame: volume centre, screen axes and ray direction (mm), pixel size.
        protected double[] Ex, Ey, Ez, Centre;
        protected double Pixel, RayLength, SampleStep;

        protected VolumeRenderer(Volume volume, uint width, uint height)
        {
            Vol = volume;
            W = (int)width;
            H = (int)height;
        }

        /// <summary>Adds a rotation step (a WPF row-vector 4x4; its 3x3 part is used).</summary>
        public void SetRotateMatrix(float xx, float xy, float xz, float xw, float yx, float yy, float yz, float yw,
            float zx, float zy, float zz, float zw, float wx, float wy, float wz, float ww)
            => _rot = Mul(Transposed(xx, xy, xz, yx, yy, yz, zx, zy, zz), _rot);

        public void SetAbsRotateMatrix(float xx, float xy, float xz, float xw, float yx, float yy, float yz, float yw,
            float zx, float zy, float zz, float zw, float wx, float wy, float wz, float ww)
            => _rot = Transposed(xx, xy, xz, yx, yy, yz, zx, zy, zz);

        /// <summary>Arcball step from one normalised screen point (-1..1) to another.</summary>
        public void SetRotateMatrix(float fFrmX, float fFrmY, float fToX, float fToY)
        {
            double[] a = OnSphere(fFrmX, fFrmY), b = OnSphere(fToX, fToY);
            double[] axis = Cross(a, b);
            double len = Math.Sqrt(Dot(axis, axis)), angle = Math.Acos(Math.Max(-1, Math.Min(1, Dot(a, b))));
            if (len < 1e-9) return;
            _rot = Mul(AxisAngle(axis[0] / len, axis[1] / len, axis[2] / len, angle), _rot);
        }

        /// <summary>Uniform zoom taken from the matrix's first diagonal element.</summary>
        public void SetScaleMatrix(float xx, float xy, float xz, float xw, float yx, float yy, float yz, float yw,
            float zx, float zy, float zz, float zw, float wx, float wy, float wz, float ww)
            => _scale = xx > 0 ? xx : 1;

        /// <summary>Looks at the volume from a side: A(nterior, default), P, L, R, H/S (head), F/I (feet).</summary>
        public void SetRotateOrientation(string orientation)
        {
            switch ((orientation ?? "A").Trim().ToUpperInvariant())
            {
                case "P": _rot = AxisAngle(0, 1, 0, Math.PI); break;
                case "L": _rot = AxisAngle(0, 1, 0, -Math.PI / 2); break;
                case "R": _rot = AxisAngle(0, 1, 0, Math.PI / 2); break;
                case "H": case "S": _rot = AxisAngle(1, 0, 0, -Math.PI / 2); break;
                case "F": case "I": _rot = AxisAngle(1, 0, 0, Math.PI / 2); break;
                default: _rot = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 }; break;
            }
        }

        /// <summary>The current rotation as a WPF row-vector 4x4 (what SetAbsRotateMatrix takes).</summary>
        public void GetRotateMatrix(ref float[] rotateMatrix)
        {
            rotateMatrix = new float[16];
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    rotateMatrix[r * 4 + c] = (float)_rot[c * 3 + r];
            rotateMatrix[15] = 1;
        }

        public void SetResolution(Resolution resolution) => _resolution = resolution;

        /// <summary>Samples per ray; 0 means two per smallest voxel spacing, so no voxel layer is skipped.</summary>
        public void SetPlaneCount(uint count) => _planes = count;

        /// <summary>
        /// Cuts away every voxel that projects, in the current view, onto a non-zero byte of the
        /// mask (one byte per frame pixel, row by row). Cuts add up until ReStoreMask.
        /// </summary>
        public void SetMaskBitmap(byte[] mask)
        {
            if (mask == null) return;
            BeginFrame();
            _cut = _cut ?? new BitArray(Vol.Voxels.Length);
            for (int z = 0, i = 0; z < Vol.Depth; z++)
                for (int y = 0; y < Vol.Height; y++)
                    for (int x = 0; x < Vol.Width; x++, i++)
                    {
                        double qx = x * Vol.SpacingX - Centre[0], qy = y * Vol.SpacingY - Centre[1], qz = z * Vol.SpacingZ - Centre[2];
                        int u = (int)Math.Floor((qx * Ex[0] + qy * Ex[1] + qz * Ex[2]) / Pixel + W / 2.0);
                        int v = (int)Math.Floor((qx * Ey[0] + qy * Ey[1] + qz * Ey[2]) / Pixel + H / 2.0);
                        if (u >= 0 && v >= 0 && u < W && v < H && v * W + u < mask.Length && mask[v * W + u] != 0) _cut[i] = true;
                    }
        }

        public void ReStoreMask() => _cut = null;

        public void Dispose()
        {
            _cut = null;
            Vol = null;
        }

        /// <summary>Sets up the screen axes in volume mm for the current rotation and zoom.</summary>
        protected void BeginFrame()
        {
            // Model axes are WPF's with y turned down (x right, y down, z towards the viewer): a
            // turn about Y means what it means to WPF, one about X the opposite (callers negate
            // it). They map to the volume as x -> +x (patient left), y -> -z (towards the feet),
            // z -> -y (anterior). Ez, the ray, points into the screen.
            double[] Axis(int row) => new[] { _rot[row * 3], -_rot[row * 3 + 2], -_rot[row * 3 + 1] };
            Ex = Axis(0); Ey = Axis(1); Ez = Cross(Ex, Ey);
            double sx = (Vol.Width - 1) * Vol.SpacingX, sy = (Vol.Height - 1) * Vol.SpacingY, sz = (Vol.Depth - 1) * Vol.SpacingZ;
            Centre = new[] { sx / 2, sy / 2, sz / 2 };
            RayLength = Math.Sqrt(sx * sx + sy * sy + sz * sz) + 1;
            Pixel = RayLength / Math.Min(W, H) / _scale;
            int samples = _planes > 0 ? (int)_planes : (int)Math.Ceiling(2 * RayLength / Math.Min(Vol.SpacingX, Math.Min(Vol.SpacingY, Vol.SpacingZ)));
            SampleStep = RayLength / Math.Max(1, samples);
        }

        /// <summary>
        /// Fills a frame of bpp bytes per pixel: shade(voxels, count, offset) gets the voxel
        /// indices on the pixel's ray, front to back (cut and outside samples left out). At Low
        /// resolution one ray serves 2x2 pixels.
        /// </summary>
        protected void RenderFrame(ref byte[] buffer, int bpp, Action<int[], int, int> shade)
        {
            if (buffer == null || buffer.Length < W * H * bpp) buffer = new byte[W * H * bpp];
            BeginFrame();
            int step = _resolution == Resolution.Low ? 2 : 1;
            var voxels = new int[(int)(RayLength / SampleStep) + 2];
            double[] lo = { -0.5 * Vol.SpacingX, -0.5 * Vol.SpacingY, -0.5 * Vol.SpacingZ };
            double[] hi = { (Vol.Width - 0.5) * Vol.SpacingX, (Vol.Height - 0.5) * Vol.SpacingY, (Vol.Depth - 0.5) * Vol.SpacingZ };
            for (int y = 0; y < H; y += step)
                for (int x = 0; x < W; x += step)
                {
                    double u = (x - W / 2.0) * Pixel, v = (y - H / 2.0) * Pixel;
                    var o = new double[3];
                    for (int k = 0; k < 3; k++) o[k] = Centre[k] + u * Ex[k] + v * Ey[k] - RayLength / 2 * Ez[k];
                    // Clip the ray to the volume box, then sample it at SampleStep.
                    double t0 = 0, t1 = RayLength;
                    for (int k = 0; k < 3 && t0 <= t1; k++)
                    {
                        if (Math.Abs(Ez[k]) < 1e-12) { if (o[k] < lo[k] || o[k] > hi[k]) t1 = -1; continue; }
                        double a = (lo[k] - o[k]) / Ez[k], b = (hi[k] - o[k]) / Ez[k];
                        t0 = Math.Max(t0, Math.Min(a, b));
                        t1 = Math.Min(t1, Math.Max(a, b));
                    }
                    int n = 0;
                    for (double t = Math.Ceiling(t0 / SampleStep) * SampleStep; t <= t1 && n < voxels.Length; t += SampleStep)
                    {
                        int i = Vol.IndexAt(o[0] + t * Ez[0], o[1] + t * Ez[1], o[2] + t * Ez[2]);
                        if (i >= 0 && (_cut == null || !_cut[i])) voxels[n++] = i;
                    }
                    int offset = (y * W + x) * bpp;
                    shade(voxels, n, offset);
                    for (int dy = 0; dy < step; dy++)
                        for (int dx = 0; dx < step; dx++)
                            if ((dx | dy) != 0 && x + dx < W && y + dy < H)
                                Buffer.BlockCopy(buffer, offset, buffer, ((y + dy) * W + x + dx) * bpp, bpp);
                }
        }

        internal static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        internal static double[] Cross(double[] a, double[] b) => new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };

        private static double[] OnSphere(double x, double y)
        {
            double d = x * x + y * y;
            return d <= 1 ? new[] { x, y, Math.Sqrt(1 - d) } : new[] { x / Math.Sqrt(d), y / Math.Sqrt(d), 0 };
        }

        private static double[] Transposed(float xx, float xy, float xz, float yx, float yy, float yz, float zx, float zy, float zz)
            => new double[] { xx, yx, zx, xy, yy, zy, xz, yz, zz };

        private static double[] Mul(double[] a, double[] b)
        {
            var r = new double[9];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    r[i * 3 + j] = a[i * 3] * b[j] + a[i * 3 + 1] * b[3 + j] + a[i * 3 + 2] * b[6 + j];
            return r;
        }

        private static double[] AxisAngle(double x, double y, double z, double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            return new[] { t * x * x + c, t * x * y - s * z, t * x * z + s * y,
                           t * x * y + s * z, t * y * y + c, t * y * z - s * x,
                           t * x * z - s * y, t * y * z + s * x, t * z * z + c };
        }
    }
}
