// Plain stand-in for the MelveVanRenderer volume renderer: Volume stacks the datasets' frame 0
// pixels into a voxel grid (x = columns, y = rows, z = slices sorted by position along the slice
// normal, else by instance number), with spacing from PixelSpacing and the slice positions.
// Voxels keep the renderer's raw 16-bit values: "stored value - 32768" for unsigned data (the
// offset FusionSceneImg takes off the window centre), the stored value for signed data; the
// modality domain is stored * slope + intercept (HU for CT), both from the first slice, or one
// rescale for the whole series when its slices' rescales differ.
using System;
using System.Collections.Generic;
using System.Linq;
using Dicom;
using Dicom.Imaging;

namespace MelveVanRenderer
{
    public class Volume
    {
        public int Width { get; }
        public int Height { get; }
        public int Depth { get; }
        public double SpacingX { get; } = 1;
        public double SpacingY { get; } = 1;
        public double SpacingZ { get; } = 1;
        public float Slope { get; } = 1;
        public float Intercept { get; }
        /// <summary>Window centre and width of the first slice (modality units), 40/400 when absent.</summary>
        public float WindowLevel { get; set; } = 40;
        public float WindowWidth { get; set; } = 400;
        /// <summary>The datasets in voxel order.</summary>
        public IReadOnlyList<DicomDataset> Datasets { get; }

        internal readonly short[] Voxels;
        private readonly int _offset;            // stored = voxel (raw) + _offset
        private readonly double[] _orientation = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };

        public Volume(List<DicomDataset> datasets)
        {
            var normal = new double[] { 0, 0, 1 };
            double[] Values(DicomDataset d, DicomTag tag) => d.Contains(tag) ? d.GetValues<double>(tag) : new double[0];
            var o = datasets.Select(d => Values(d, DicomTag.ImageOrientationPatient)).FirstOrDefault(v => v.Length == 6);
            if (o != null)
            {
                normal = new[] { o[1] * o[5] - o[2] * o[4], o[2] * o[3] - o[0] * o[5], o[0] * o[4] - o[1] * o[3] };
                Array.Copy(o, _orientation, 6);
                Array.Copy(normal, 0, _orientation, 6, 3);
            }
            double Position(DicomDataset d) => Values(d, DicomTag.ImagePositionPatient) is var p && p.Length == 3
                ? p[0] * normal[0] + p[1] * normal[1] + p[2] * normal[2] : double.NaN;
            var sorted = datasets.Any(d => double.IsNaN(Position(d)))
                ? datasets.OrderBy(d => d.GetSingleValueOrDefault(DicomTag.InstanceNumber, 0)).ToList()
                : datasets.OrderBy(Position).ToList();
            Datasets = sorted;
            var ds0 = sorted[0];
            Width = ds0.GetSingleValue<ushort>(DicomTag.Columns);
            Height = ds0.GetSingleValue<ushort>(DicomTag.Rows);
            Depth = sorted.Count;
            if (Values(ds0, DicomTag.PixelSpacing) is var sp && sp.Length == 2) { SpacingY = sp[0]; SpacingX = sp[1]; }
            if (Depth > 1 && !double.IsNaN(Position(sorted[0])))
                SpacingZ = Math.Abs(Position(sorted[Depth - 1]) - Position(sorted[0])) / (Depth - 1);
            else
                SpacingZ = ds0.GetSingleValueOrDefault(DicomTag.SliceThickness, 1.0);
            if (SpacingZ <= 0) SpacingZ = 1;
            Slope = ds0.GetSingleValueOrDefault(DicomTag.RescaleSlope, 1f);
            Intercept = ds0.GetSingleValueOrDefault(DicomTag.RescaleIntercept, 0f);
            if (Values(ds0, DicomTag.WindowCenter) is var wc && wc.Length > 0) WindowLevel = (float)wc[0];
            if (Values(ds0, DicomTag.WindowWidth) is var ww && ww.Length > 0) WindowWidth = (float)ww[0];

            bool signed = ds0.GetSingleValueOrDefault(DicomTag.PixelRepresentation, (ushort)0) == 1;
            _offset = signed ? 0 : 32768;
            // Slices with their own slope/intercept (PT, as a rule) are brought to one rescale that
            // holds them all, as the fusion engine stores PT values: intercept 0 and the largest value
            // over the 16 bits.
            if (sorted.Any(d => d.GetSingleValueOrDefault(DicomTag.RescaleSlope, 1f) != Slope || d.GetSingleValueOrDefault(DicomTag.RescaleIntercept, 0f) != Intercept))
            {
                float top = sorted.Max(d => LargestValue(d, signed));
                Slope = top > 0 ? top / (signed ? short.MaxValue : ushort.MaxValue) : 1;
                Intercept = 0;
            }
            int plane = Width * Height;
            Voxels = new short[plane * Depth];
            for (int z = 0; z < Depth; z++)
            {
                var ds = sorted[z];
                var px = DicomPixelData.Create(ds);
                byte[] bytes = px.GetFrame(0).Data;
                float slope = ds.GetSingleValueOrDefault(DicomTag.RescaleSlope, 1f), icpt = ds.GetSingleValueOrDefault(DicomTag.RescaleIntercept, 0f);
                bool rescale = slope != Slope || icpt != Intercept;
                int n = Math.Min(plane, px.BitsAllocated == 8 ? bytes.Length : bytes.Length / 2);
                for (int i = 0; i < n; i++)
                {
                    double v = Stored(px, bytes, i, signed);
                    if (rescale) v = (v * slope + icpt - Intercept) / Slope;
                    Voxels[z * plane + i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(v - _offset)));
                }
            }
        }

        /// <summary>The largest modality value (in size) of a slice's frame 0.</summary>
        private static float LargestValue(DicomDataset ds, bool signed)
        {
            var px = DicomPixelData.Create(ds);
            byte[] bytes = px.GetFrame(0).Data;
            float slope = ds.GetSingleValueOrDefault(DicomTag.RescaleSlope, 1f), icpt = ds.GetSingleValueOrDefault(DicomTag.RescaleIntercept, 0f);
            float top = 0;
            for (int i = 0; i < (px.BitsAllocated == 8 ? bytes.Length : bytes.Length / 2); i++)
                top = Math.Max(top, Math.Abs((float)(Stored(px, bytes, i, signed) * slope + icpt)));
            return top;
        }

        /// <summary>The stored value of pixel i of a frame (8 or 16 bits, signed or not).</summary>
        private static double Stored(DicomPixelData px, byte[] bytes, int i, bool signed)
        {
            return px.BitsAllocated == 8 ? bytes[i] : signed ? BitConverter.ToInt16(bytes, 2 * i) : BitConverter.ToUInt16(bytes, 2 * i);
        }

        /// <summary>Extents in in-plane pixels (depth scaled by the slice spacing).</summary>
        public double ActualWidth() => Width;
        public double ActualHeight() => Height;
        public double ActualDepth() => Depth * SpacingZ / SpacingX;

        /// <summary>Raw renderer value (stored - 32768 unsigned, stored signed) of voxel index i.</summary>
        internal int Raw(int i) => Voxels[i];
        /// <summary>Modality value of voxel index i.</summary>
        internal float Value(int i) => (Voxels[i] + _offset) * Slope + Intercept;
        public float RawToValue(float raw) => (raw + _offset) * Slope + Intercept;
        public float ValueToRaw(float value) => (value - Intercept) / Slope - _offset;

        /// <summary>Nearest voxel index of a point in mm from the first voxel's centre, -1 outside.</summary>
        internal int IndexAt(double x, double y, double z)
        {
            int ix = (int)Math.Round(x / SpacingX), iy = (int)Math.Round(y / SpacingY), iz = (int)Math.Round(z / SpacingZ);
            if (ix < 0 || iy < 0 || iz < 0 || ix >= Width || iy >= Height || iz >= Depth) return -1;
            return (iz * Height + iy) * Width + ix;
        }

        /// <summary>
        /// Turns a rotation (3x3 or 4x4, row-major) into patient axes by multiplying it with the
        /// volume's orientation (row cosines, column cosines, slice normal).
        /// </summary>
        public float[] GetRotateOrientationMatrix(float[] rotate)
        {
            if (rotate == null) return null;
            int n = rotate.Length >= 16 ? 4 : 3;
            var result = (float[])rotate.Clone();
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                {
                    double s = 0;
                    for (int k = 0; k < 3; k++) s += rotate[r * n + k] * _orientation[k * 3 + c];
                    result[r * n + c] = (float)s;
                }
            return result;
        }
    }
}
