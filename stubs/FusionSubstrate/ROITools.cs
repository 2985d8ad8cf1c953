// Plain stand-in for the FusionSubstrate fusion engine's ROI tools (FusionSubstrate.Fuser.ROITools):
// the crosshair line of a plane cell and the search of the voxel under a click on the PT MIP.
using System;
using System.Windows;
using System.Windows.Media.Media3D;
using FusionSubstrate.Fuser.RenderActions;
using MelveVanRenderer;

namespace FusionSubstrate.Fuser.ROITools
{
    /// <summary>A crosshair line in cell-relative coordinates (0..1) and the plane it stands for.</summary>
    public class MprLine
    {
        public MprLine(DicomPlanes plane, double x1, double y1, double x2, double y2)
        {
            MappingPlane = plane;
            Point1 = new Point(x1, y1);
            Point2 = new Point(x2, y2);
        }

        public DicomPlanes MappingPlane { get; }
        public Point Point1 { get; }
        public Point Point2 { get; }

        /// <summary>Where the two (infinite) lines cross; parallel lines give the first line's start.</summary>
        public static Point GetIntersection(MprLine a, MprLine b)
        {
            Vector r = a.Point2 - a.Point1, s = b.Point2 - b.Point1;
            double den = Vector.CrossProduct(r, s);
            if (Math.Abs(den) < 1e-12) return a.Point1;
            return a.Point1 + r * (Vector.CrossProduct(b.Point1 - a.Point1, s) / den);
        }
    }

    /// <summary>The PT voxels as the fuser keeps them: value of (column, row, slice), slices from the top.</summary>
    public class FuserVoxelData
    {
        public float[] Values;
        public int Columns, Rows, Slices;
        public double ColumnSpacing, RowSpacing;

        public float At(int c, int r, int s) => Values[((long)s * Rows + r) * Columns + c];
    }

    public class FuserAnchor
    {
        /// <summary>
        /// The voxel as fractions of the volume minus 0.5 (-0.5..0.5) in the unrotated view frame: X along
        /// the columns, Y down the slices, Z towards the viewer (the first row, i.e. -rows).
        /// </summary>
        public Point3D OriginalNormPos { get; set; }
    }

    public static class FuserVoxelUtil
    {
        /// <summary>
        /// Casts a ray through a click on the MIP (relative to the view centre, divided by its longer side;
        /// the square frame spans the diagonal between the first and last voxel centres + 1 mm, as the
        /// renderer's does) back through the inverse view rotation, and returns the brightest voxel on it,
        /// the front one of equals, as the MIP shows it; null when the ray misses the volume.
        /// </summary>
        public static FuserAnchor SearchNormalizedAnchor(FuserVoxelData data, LDT ldt, Point click, Matrix3F32 inverseRotation)
        {
            double sliceSp = data.Slices > 1 ? (ldt.gImagePositionLast - ldt.gImagePositionFirst).Length / (data.Slices - 1) : data.ColumnSpacing;
            if (sliceSp <= 0) sliceSp = 1; // as the renderer's volume takes it
            double ex = (data.Columns - 1) * data.ColumnSpacing, ey = (data.Slices - 1) * sliceSp, ez = (data.Rows - 1) * data.RowSpacing;
            double frame = Math.Sqrt(ex * ex + ey * ey + ez * ez) + 1;
            double step = Math.Min(data.ColumnSpacing, Math.Min(data.RowSpacing, sliceSp)) / 2;
            FuserAnchor best = null;
            float bestValue = float.MinValue;
            var m = inverseRotation; // model = view * inverse (row vectors), in mm from the volume centre
            for (double t = frame / 2; t >= -frame / 2; t -= step)
            {
                double x = click.X * frame * m[0, 0] + click.Y * frame * m[1, 0] + t * m[2, 0];
                double y = click.X * frame * m[0, 1] + click.Y * frame * m[1, 1] + t * m[2, 1];
                double z = click.X * frame * m[0, 2] + click.Y * frame * m[1, 2] + t * m[2, 2];
                int c = (int)Math.Round((x + ex / 2) / data.ColumnSpacing), s = (int)Math.Round((y + ey / 2) / sliceSp), r = (int)Math.Round((ez / 2 - z) / data.RowSpacing);
                if (c < 0 || s < 0 || r < 0 || c >= data.Columns || s >= data.Slices || r >= data.Rows) continue;
                float v = data.At(c, r, s);
                if (v > bestValue)
                {
                    bestValue = v;
                    best = new FuserAnchor { OriginalNormPos = new Point3D((c + 0.5) / data.Columns - 0.5, (s + 0.5) / data.Slices - 0.5, 0.5 - (r + 0.5) / data.Rows) };
                }
            }
            return best;
        }
    }
}
