// Plain stand-in for the MelveVanRenderer volume renderer: reformatted planes. MprPixelData is
// a frame of pixel bytes (16-bit signed modality values for the planes made here); FromPlane
// cuts a transverse, sagittal or coronal slice, FromRectangle an oblique MprRectangle, both by
// nearest voxel with square pixels of the volume's in-plane spacing.
using System;
using System.Numerics;

namespace MelveVanRenderer
{
    public class MprPixelData
    {
        public int Width { get; }
        public int Height { get; }
        /// <summary>Bits per pixel.</summary>
        public int BPP { get; }
        public byte[] Data { get; set; }

        public MprPixelData(int width, int height, int bpp)
        {
            Width = width;
            Height = height;
            BPP = bpp;
            Data = new byte[width * height * Math.Max(1, bpp / 8)];
        }

        /// <summary>Slice count of a plane: Axial along z (slices), Coronal along y (rows), Sagittal along x (columns).</summary>
        public static int SliceCount(Volume volume, DicomPlanes plane)
            => plane == DicomPlanes.Sagittal ? volume.Width : plane == DicomPlanes.Coronal ? volume.Height : volume.Depth;

        /// <summary>
        /// Slice index of a plane: Axial (columns right, rows down), Coronal (columns right, head up)
        /// and Sagittal (rows right, head up), resampled to square pixels of the column spacing.
        /// </summary>
        public static MprPixelData FromPlane(Volume volume, DicomPlanes plane, int index)
        {
            index = Math.Max(0, Math.Min(SliceCount(volume, plane) - 1, index));
            double s = volume.SpacingX, top = (volume.Depth - 1) * volume.SpacingZ;
            if (plane == DicomPlanes.Sagittal)
                return Sample(volume, (int)Math.Round(volume.Height * volume.SpacingY / s), (int)Math.Round(volume.Depth * volume.SpacingZ / s),
                    (u, v) => new Vector3(index * (float)s, u, (float)(top - v)));
            if (plane == DicomPlanes.Coronal)
                return Sample(volume, volume.Width, (int)Math.Round(volume.Depth * volume.SpacingZ / s),
                    (u, v) => new Vector3(u, index * (float)volume.SpacingY, (float)(top - v)));
            return Sample(volume, volume.Width, (int)Math.Round(volume.Height * volume.SpacingY / s),
                (u, v) => new Vector3(u, v, index * (float)volume.SpacingZ));
        }

        /// <summary>
        /// The rectangle's plane moved offset mm along its normal; with thickness above zero,
        /// the mean of the samples across that slab (one per in-plane spacing).
        /// </summary>
        public static MprPixelData FromRectangle(Volume volume, MprRectangle rect, float offset = 0, float thickness = 0)
        {
            float s = (float)volume.SpacingX;
            Vector3 across = rect.TopRight - rect.TopLeft, down = rect.BottomLeft - rect.TopLeft, normal = rect.Normal;
            int width = Math.Max(1, (int)Math.Round(across.Length() / s)), height = Math.Max(1, (int)Math.Round(down.Length() / s));
            int layers = Math.Max(1, (int)Math.Round(thickness / s));
            Vector3 origin = rect.TopLeft + normal * (offset - (layers - 1) * s / 2);
            Vector3 du = Vector3.Normalize(across) * s, dv = Vector3.Normalize(down) * s;
            return Sample(volume, width, height, (u, v) => origin + du * (u / s) + dv * (v / s), layers, normal * s);
        }

        // at(u, v): the point in mm of the pixel at u, v mm from the top left corner.
        private static MprPixelData Sample(Volume volume, int width, int height, Func<float, float, Vector3> at, int layers = 1, Vector3 layerStep = default)
        {
            var result = new MprPixelData(width, height, 16);
            float s = (float)volume.SpacingX;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Vector3 p = at(x * s, y * s);
                    double sum = 0;
                    int hits = 0;
                    for (int l = 0; l < layers; l++, p += layerStep)
                    {
                        int i = volume.IndexAt(p.X, p.Y, p.Z);
                        if (i >= 0) { sum += volume.Value(i); hits++; }
                    }
                    // Outside the volume: -32768, below any window.
                    short value = hits == 0 ? short.MinValue : (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(sum / hits)));
                    result.Data[2 * (y * width + x)] = (byte)value;
                    result.Data[2 * (y * width + x) + 1] = (byte)(value >> 8);
                }
            return result;
        }
    }

    /// <summary>An oblique cut rectangle, its corners in mm from the first voxel's centre (x columns, y rows, z slices).</summary>
    public class MprRectangle
    {
        public Vector3 TopLeft { get; set; }
        public Vector3 TopRight { get; set; }
        public Vector3 BottomLeft { get; set; }
        public Vector3 Normal
        {
            get
            {
                Vector3 n = Vector3.Cross(TopRight - TopLeft, BottomLeft - TopLeft);
                return n.LengthSquared() > 0 ? Vector3.Normalize(n) : Vector3.UnitZ;
            }
        }
    }
}
