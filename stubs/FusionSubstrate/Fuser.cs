// Plain stand-in for the FusionSubstrate fusion engine's Fuser: it keeps the anatomical (CT or MR)
// and the PT volume, one slice index per plane, and answers with plane images computed from the
// voxels (nearest voxel; anatomy in a grey window, PT coloured by its palette over the SUV range,
// the two blended by the fuse ratio), ROI pixel data, and the plane geometry of the crosshairs.
//
// Planes are cut from the anatomical voxel grid (columns i, rows j, slices k from the top):
// TRA at a slice k (image i across, j down), SAG at a row j (i across, k down), COR at a column i
// (j across, k down). So a plane's horizontal crosshair in the other views follows TRA in SAG and
// COR and SAG in TRA, its vertical one COR in TRA and SAG and SAG in COR, as the view model draws
// them. The PT volume is placed in that grid by the patient positions of both volumes (LDT).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Dicom;
using Dicom.Imaging;
using FusionSubstrate.Fuser.ROITools;
using FusionSubstrate.Models;
using MelveVanRenderer;

namespace FusionSubstrate.Fuser
{
    public class Fuser
    {
        private static readonly int[] SliceAxis = { 2, 1, 0 }, AcrossAxis = { 0, 0, 1 }, DownAxis = { 1, 2, 2 };
        private readonly FuserVolume _anat, _pt;
        private readonly int[] _index = new int[3];
        private readonly double _suvFactor;
        private double _suvLow, _suvHigh, _ctLevel, _ctWidth, _defLevel, _defWidth, _fuseRatio = 0.5;
        private EPaletteTypes _palette = EPaletteTypes.EPT_HotIron;
        private bool _colorized;

        /// <summary>
        /// Tags of the first PT dataset (body part, SUV) with the one rescale that PT stored values take here
        /// (ROI data, pixel windows): its own when every PT slice has it; else, as PT slices often have a slope
        /// each, 0 up to the largest PT value over the 16 bits, as the renderer's Volume stacks such a series.
        /// </summary>
        public DicomFuserInfo gpFirstSliceInfo { get; }

        private Fuser(List<DicomDataset> anatomical, List<DicomDataset> functional)
        {
            _anat = new FuserVolume(anatomical);
            _pt = new FuserVolume(functional);
            var first = functional[0];
            if (functional.Any(d => DicomFuserInfo.Number(d, DicomTag.RescaleSlope, 1) != _pt.Slope || DicomFuserInfo.Number(d, DicomTag.RescaleIntercept, 0) != _pt.Intercept))
            {
                first = first.Clone();
                float top = _pt.V.Max();
                first.AddOrUpdate(DicomTag.RescaleSlope, (top > 0 ? top / ushort.MaxValue : 1).ToString("G8", CultureInfo.InvariantCulture));
                first.AddOrUpdate(DicomTag.RescaleIntercept, "0");
            }
            gpFirstSliceInfo = new DicomFuserInfo(first);
            // Without the SUV tags the PT values are shown as they are.
            _suvFactor = gpFirstSliceInfo.TryGetSuvFactor(out double f) ? f : 1;
            for (int p = 0; p < 3; p++) _index[p] = (Count(p) - 1) / 2;
            PETSUVRangeLUT.GetFinalRange(PresetSUVType.DEF_PRESET, gpFirstSliceInfo.BodyPartExamined, ref _suvLow, ref _suvHigh);
            _defLevel = DicomFuserInfo.Number(anatomical[0], DicomTag.WindowCenter, double.NaN);
            _defWidth = DicomFuserInfo.Number(anatomical[0], DicomTag.WindowWidth, double.NaN);
            if (double.IsNaN(_defLevel) || double.IsNaN(_defWidth) || _defWidth <= 0)
            {
                float min = _anat.V.Min(), max = _anat.V.Max();
                _defLevel = (min + max) / 2.0;
                _defWidth = Math.Max(1, max - min);
            }
            _ctLevel = _defLevel;
            _ctWidth = _defWidth;
        }

        /// <summary>Builds both volumes off the calling thread.</summary>
        public static Task<Fuser> CreateFuserAsync(List<DicomDataset> anatomical, List<DicomDataset> functional) =>
            Task.Run(() => new Fuser(anatomical, functional));

        #region plane position
        private static int Plane(DicomPlanes plane) =>
            plane == DicomPlanes.PLANE_TRA ? 0 : plane == DicomPlanes.PLANE_SAG ? 1 : plane == DicomPlanes.PLANE_COR ? 2 : -1;

        /// <summary>The volume cell counts as one slice.</summary>
        private int Count(int p) => p < 0 ? 1 : _anat.N[SliceAxis[p]];
        private double Extent(int axis) => _anat.N[axis] * _anat.Spacing(axis);
        private int Clamp(int p, int index) => Math.Max(0, Math.Min(Count(p) - 1, index));

        public int GetPlaneTotalSlices(DicomPlanes plane) => Count(Plane(plane));
        public int GetPlaneCenterIndex(DicomPlanes plane) => (GetPlaneTotalSlices(plane) - 1) / 2;
        public int GetCurrentPlaneIndex(DicomPlanes plane) => Plane(plane) < 0 ? 0 : _index[Plane(plane)];

        /// <summary>Positions are fractions of the image side (0 top or left, 1 bottom or right); slice i covers i/n..(i+1)/n.</summary>
        public int GetPlaneIndexByRelativePos(DicomPlanes plane, double position) =>
            Clamp(Plane(plane), (int)Math.Floor(position * GetPlaneTotalSlices(plane)));

        public double GetRelativePositionInPlane(DicomPlanes plane) => (GetCurrentPlaneIndex(plane) + 0.5) / GetPlaneTotalSlices(plane);

        /// <summary>Moves by a fraction of the slice count, at least one slice.</summary>
        public void StepToNextPlaneIndex(DicomPlanes plane, double step)
        {
            int p = Plane(plane);
            if (p < 0) return;
            int delta = (int)Math.Round(step * Count(p));
            _index[p] = Clamp(p, _index[p] + (delta != 0 ? delta : Math.Sign(step)));
        }

        public void StepToNextPlaneIndexByRatio(DicomPlanes plane, double ratio)
        {
            if (Plane(plane) >= 0) _index[Plane(plane)] = GetPlaneIndexByRelativePos(plane, ratio);
        }

        /// <summary>Width over height of the plane in mm.</summary>
        public double GetWidthToHeightRatioInPlane(FuserPlanes plane) => Extent(AcrossAxis[(int)plane]) / Extent(DownAxis[(int)plane]);
        #endregion

        #region display settings
        /// <summary>False when the range is not valid or has not changed.</summary>
        public bool SetSuvRange(double low, double high)
        {
            if (double.IsNaN(low) || double.IsNaN(high) || high < low || (low == _suvLow && high == _suvHigh)) return false;
            _suvLow = low;
            _suvHigh = high;
            return true;
        }

        public void GetCurrentSuvRange(ref double low, ref double high)
        {
            low = _suvLow;
            high = _suvHigh;
        }

        public void SetWWWLOfCT(double level, double width)
        {
            _ctLevel = level;
            _ctWidth = width;
        }

        public void GetCurrentWWWLofCT(ref double level, ref double width)
        {
            level = _ctLevel;
            width = _ctWidth;
        }

        /// <summary>The first anatomical dataset's window, else its whole value range.</summary>
        public void GetDefaultWWWLOfCT(ref double level, ref double width)
        {
            level = _defLevel;
            width = _defWidth;
        }

        /// <summary>The PT pixel window of the current SUV range (unchanged when the SUV tags are missing).</summary>
        public void GetCurrentWWWLofPT(ref double level, ref double width) =>
            FuseStatics.CalculatePETWindowingPixel(gpFirstSliceInfo, _suvLow, _suvHigh, ref width, ref level);

        public void SetPaletteTypeOfPT(EPaletteTypes palette) => _palette = palette;
        public void SetFuseRatio(double ratio) => _fuseRatio = Math.Max(0, Math.Min(1, ratio));
        /// <summary>PT cells in the palette (true) or in grey (false); fused cells always use the palette.</summary>
        public void SetFunctionalImgColorization(bool colorized) => _colorized = colorized;
        #endregion

        #region placement
        /// <summary>The anatomical (any type but PT) or PT volume's placement.</summary>
        public LDT? GetVoxelLdt(ImagingType type, EPlaneType plane) => (type == ImagingType.PT ? _pt : _anat).Ldt;

        public LDT? GetVoxelLdtPt(EPlaneType plane) => GetVoxelLdt(ImagingType.PT, plane);

        public FuserVoxelData GetVoxelDataPt() => new FuserVoxelData
        {
            Values = _pt.V, Columns = _pt.N[0], Rows = _pt.N[1], Slices = _pt.N[2], ColumnSpacing = _pt.Spacing(0), RowSpacing = _pt.Spacing(1),
        };

        /// <summary>Places both volumes anew (manual registration); planes and slice counts follow the anatomical grid.</summary>
        public void UpdateFuserVoxelLdt(LDT anatomical, LDT functional)
        {
            _anat.SetLdt(anatomical);
            _pt.SetLdt(functional);
        }
        #endregion

        #region images
        /// <summary>
        /// The plane image at a slice, which becomes the plane's current slice: a square Bgr24 bitmap with
        /// the plane centred at its aspect ratio (as the cells fit it). MR is the anatomy in the CT window,
        /// PT the SUV range in grey or the palette, CT both blended by the fuse ratio; every refresh type
        /// recomputes the whole image. Null for the volume cell.
        /// </summary>
        public BitmapSource GetPlaneImageSource(DicomPlanes plane, ImagingType type, int index, ERefreshType refresh)
        {
            int p = Plane(plane);
            if (p < 0) return null;
            _index[p] = Clamp(p, index);
            PlanePixel(p, out int w, out int h);
            int n = Math.Max(w, h);
            bool withPt = type == ImagingType.PT || type == ImagingType.CT;
            float[] anat = type == ImagingType.PT ? null : Sample(_anat, p, _index[p], new Rect(0, 0, 1, 1), w, h);
            float[] pt = withPt ? Sample(_pt, p, _index[p], new Rect(0, 0, 1, 1), w, h) : null;
            var bgr = new byte[n * n * 3];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x, o = (((n - h) / 2 + y) * n + (n - w) / 2 + x) * 3;
                    double g = anat == null ? 0 : Math.Max(0, Math.Min(1, (anat[i] - _ctLevel) / Math.Max(_ctWidth, 1e-6) + 0.5));
                    Color c = Color.FromRgb((byte)(g * 255), (byte)(g * 255), (byte)(g * 255));
                    if (withPt && !float.IsNaN(pt[i]))
                    {
                        double t = (pt[i] * _suvFactor - _suvLow) / Math.Max(_suvHigh - _suvLow, 1e-6);
                        Color u = Palette(type == ImagingType.PT && !_colorized ? EPaletteTypes.EPT_Gray : _palette, Math.Max(0, Math.Min(1, t)));
                        double r = type == ImagingType.PT ? 1 : _fuseRatio;
                        c = Color.FromRgb((byte)(c.R * (1 - r) + u.R * r), (byte)(c.G * (1 - r) + u.G * r), (byte)(c.B * (1 - r) + u.B * r));
                    }
                    bgr[o] = c.B;
                    bgr[o + 1] = c.G;
                    bgr[o + 2] = c.R;
                }
            }
            var bitmap = BitmapSource.Create(n, n, 96, 96, PixelFormats.Bgr24, null, bgr, n * 3);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>The plane image's pixel in mm (the finer in-plane spacing, at most 1024 pixels a side) and the plane's width and height in such pixels.</summary>
        private double PlanePixel(int p, out int w, out int h)
        {
            int across = AcrossAxis[p], down = DownAxis[p];
            double px = Math.Max(Math.Min(_anat.Spacing(across), _anat.Spacing(down)), Math.Max(Extent(across), Extent(down)) / 1024);
            w = Math.Max(1, (int)Math.Round(Extent(across) / px));
            h = Math.Max(1, (int)Math.Round(Extent(down) / px));
            return px;
        }

        private static Color Palette(EPaletteTypes palette, double t)
        {
            byte B(double v) => (byte)(Math.Max(0, Math.Min(1, v)) * 255);
            switch (palette)
            {
                case EPaletteTypes.EPT_HotIron: return Color.FromRgb(B(3 * t), B(3 * t - 1), B(3 * t - 2));
                case EPaletteTypes.EPT_Rainbow: return Color.FromRgb(B(4 * t - 2), B(t < 0.5 ? 4 * t : 4 - 4 * t), B(2 - 4 * t));
                default: return Color.FromRgb(B(t), B(t), B(t));
            }
        }

        /// <summary>
        /// The ROI data of a cell: the source slice (anatomical for MR, PT for PT and fused cells) over its box
        /// in the plane image (GetRoiLeftTopOffsetScaleLdt), as 16-bit stored values (signed in the first
        /// anatomical dataset's rescale, unsigned in gpFirstSliceInfo's). The ROIs take the image width over the
        /// column count as the display size of a pixel of the spacing, and the ruler takes the spacing as the mm
        /// of a plane-image pixel: so the data is n by n samples over the box, n the plane image's side, with the
        /// plane image's pixel as the spacing, whatever part of the image the box covers.
        /// </summary>
        public byte[] GetRoiPixelBytesByPlaneIndex(DicomPlanes plane, ImagingType type, int index, ref int width, ref int height, ref double spacing)
        {
            int p = Plane(plane);
            if (p < 0) return null;
            bool anatomical = type == ImagingType.MR || type == ImagingType.MPR;
            var src = anatomical ? _anat : _pt;
            spacing = PlanePixel(p, out int w, out int h);
            width = height = Math.Max(w, h);
            var values = Sample(src, p, Clamp(p, index), Region(p, src), width, height);
            double slope = anatomical ? _anat.Slope : gpFirstSliceInfo.Slope, intercept = anatomical ? _anat.Intercept : gpFirstSliceInfo.Intercept;
            var bytes = new byte[values.Length * 2];
            for (int i = 0; i < values.Length; i++)
            {
                double stored = float.IsNaN(values[i]) ? 0 : Math.Round((values[i] - intercept) / slope);
                int v = anatomical ? (ushort)(short)Math.Max(short.MinValue, Math.Min(short.MaxValue, stored)) : (int)Math.Max(0, Math.Min(ushort.MaxValue, stored));
                bytes[2 * i] = (byte)v;
                bytes[2 * i + 1] = (byte)(v >> 8);
            }
            return bytes;
        }

        public void GetRoiLeftTopOffsetScaleLdt(DicomPlanes plane, ImagingType type, ref Vector leftTop, ref Vector scale) =>
            RoiOffsetScale(Plane(plane), type, ref leftTop, ref scale);

        public void GetRoiLeftTopOffsetScaleLdt(FuserPlanes plane, ImagingType type, ref Vector leftTop, ref Vector scale) =>
            RoiOffsetScale((int)plane, type, ref leftTop, ref scale);

        /// <summary>Where the ROI data lies in the square plane image, as fractions of its side.</summary>
        private void RoiOffsetScale(int p, ImagingType type, ref Vector leftTop, ref Vector scale)
        {
            leftTop = new Vector(0, 0);
            scale = new Vector(1, 1);
            if (p < 0) return;
            var region = Region(p, type == ImagingType.MR || type == ImagingType.MPR ? _anat : _pt);
            double whr = GetWidthToHeightRatioInPlane((FuserPlanes)p), w = whr >= 1 ? 1 : whr, h = whr >= 1 ? 1 / whr : 1;
            leftTop = new Vector((1 - w) / 2 + w * region.X, (1 - h) / 2 + h * region.Y);
            scale = new Vector(w * region.Width, h * region.Height);
        }

        /// <summary>The box of a volume in plane p, as fractions of the anatomical plane (may pass its edges).</summary>
        private Rect Region(int p, FuserVolume src)
        {
            if (src == _anat) return new Rect(0, 0, 1, 1);
            double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue;
            for (int corner = 0; corner < 8; corner++)
            {
                var c = _anat.ToVoxel(src.ToPatient(new Vector3D((corner & 1) == 0 ? -0.5 : src.N[0] - 0.5, (corner & 2) == 0 ? -0.5 : src.N[1] - 0.5, (corner & 4) == 0 ? -0.5 : src.N[2] - 0.5)));
                double fx = (Axis(c, AcrossAxis[p]) + 0.5) / _anat.N[AcrossAxis[p]], fy = (Axis(c, DownAxis[p]) + 0.5) / _anat.N[DownAxis[p]];
                x0 = Math.Min(x0, fx); x1 = Math.Max(x1, fx); y0 = Math.Min(y0, fy); y1 = Math.Max(y1, fy);
            }
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        private static double Axis(Vector3D v, int axis) => axis == 0 ? v.X : axis == 1 ? v.Y : v.Z;

        /// <summary>
        /// Nearest-voxel values of src over a region of plane p at a slice, w by h samples (NaN outside src).
        /// The region is in fractions of the anatomical plane; the mapping is affine, so it is stepped.
        /// </summary>
        private float[] Sample(FuserVolume src, int p, int index, Rect region, int w, int h)
        {
            Vector3D At(double x, double y)
            {
                var c = new double[3];
                c[SliceAxis[p]] = index;
                c[AcrossAxis[p]] = (region.X + x / w * region.Width) * _anat.N[AcrossAxis[p]] - 0.5;
                c[DownAxis[p]] = (region.Y + y / h * region.Height) * _anat.N[DownAxis[p]] - 0.5;
                return src.ToVoxel(_anat.ToPatient(new Vector3D(c[0], c[1], c[2])));
            }
            Vector3D origin = At(0.5, 0.5), dx = At(1.5, 0.5) - origin, dy = At(0.5, 1.5) - origin;
            var values = new float[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    var v = origin + dx * x + dy * y;
                    int i = (int)Math.Round(v.X), j = (int)Math.Round(v.Y), k = (int)Math.Round(v.Z);
                    bool inside = i >= 0 && j >= 0 && k >= 0 && i < src.N[0] && j < src.N[1] && k < src.N[2];
                    values[y * w + x] = inside ? src.V[((long)k * src.N[1] + j) * src.N[0] + i] : float.NaN;
                }
            }
            return values;
        }
        #endregion
    }

    /// <summary>One series as voxels: values rescaled by each dataset's slope and intercept, slices sorted from the top of the slice normal.</summary>
    internal sealed class FuserVolume
    {
        public readonly float[] V;
        public readonly int[] N = new int[3];
        public readonly double Slope, Intercept;
        private readonly double _colSp, _rowSp, _thickness;
        private readonly Vector3D _colDir, _rowDir, _normal;
        private Vector3D _sliceStep;
        private Matrix3D _toPatient, _toVoxel;

        public LDT Ldt { get; private set; }

        public FuserVolume(List<DicomDataset> datasets)
        {
            var first = datasets[0];
            var iop = Values(first, DicomTag.ImageOrientationPatient, 6) ?? new double[] { 1, 0, 0, 0, 1, 0 };
            _colDir = new Vector3D(iop[0], iop[1], iop[2]);
            _rowDir = new Vector3D(iop[3], iop[4], iop[5]);
            _normal = Vector3D.CrossProduct(_colDir, _rowDir);
            _thickness = DicomFuserInfo.Number(first, DicomTag.SliceThickness, 1);
            var sorted = datasets.Select((ds, i) => new { ds, pos = Position(ds, i) })
                .OrderByDescending(s => Vector3D.DotProduct((Vector3D)s.pos, _normal)).ToList();
            var spacing = Values(first, DicomTag.PixelSpacing, 2);
            _rowSp = spacing?[0] ?? 1;
            _colSp = spacing?[1] ?? 1;
            Slope = DicomFuserInfo.Number(first, DicomTag.RescaleSlope, 1);
            Intercept = DicomFuserInfo.Number(first, DicomTag.RescaleIntercept, 0);
            N[0] = first.GetSingleValue<ushort>(DicomTag.Columns);
            N[1] = first.GetSingleValue<ushort>(DicomTag.Rows);
            N[2] = sorted.Count;
            V = new float[(long)N[0] * N[1] * N[2]];
            for (int k = 0; k < N[2]; k++)
            {
                var ds = sorted[k].ds;
                var pixels = DicomPixelData.Create(ds);
                byte[] data = pixels.GetFrame(0).Data;
                int bytes = (pixels.BitsAllocated + 7) / 8;
                bool signed = pixels.PixelRepresentation == PixelRepresentation.Signed;
                double slope = DicomFuserInfo.Number(ds, DicomTag.RescaleSlope, 1), intercept = DicomFuserInfo.Number(ds, DicomTag.RescaleIntercept, 0);
                int count = Math.Min(N[0] * N[1], data.Length / bytes);
                long offset = (long)k * N[0] * N[1];
                for (int i = 0; i < count; i++)
                {
                    double raw = bytes == 1 ? data[i] : bytes == 2 ? (signed ? BitConverter.ToInt16(data, 2 * i) : BitConverter.ToUInt16(data, 2 * i))
                        : (signed ? BitConverter.ToInt32(data, 4 * i) : (double)BitConverter.ToUInt32(data, 4 * i));
                    V[offset + i] = (float)(raw * slope + intercept);
                }
            }
            SetLdt(new LDT { gImagePositionFirst = sorted[0].pos, gImagePositionLast = sorted[N[2] - 1].pos });
        }

        /// <summary>The first voxel's patient position: ImagePositionPatient, else the slice location along the normal, else the list order.</summary>
        private Point3D Position(DicomDataset ds, int order)
        {
            var ipp = Values(ds, DicomTag.ImagePositionPatient, 3);
            if (ipp != null) return new Point3D(ipp[0], ipp[1], ipp[2]);
            return (Point3D)(_normal * DicomFuserInfo.Number(ds, DicomTag.SliceLocation, -order * _thickness));
        }

        private static double[] Values(DicomDataset ds, DicomTag tag, int count)
        {
            var values = new double[count];
            for (int i = 0; i < count; i++)
                if (!ds.TryGetValue(tag, i, out values[i])) return null;
            return values;
        }

        public double Spacing(int axis) => axis == 0 ? _colSp : axis == 1 ? _rowSp : _sliceStep.Length;

        public void SetLdt(LDT ldt)
        {
            Ldt = ldt;
            var span = ldt.gImagePositionLast - ldt.gImagePositionFirst;
            _sliceStep = N[2] > 1 && span.Length > 1e-6 ? span / (N[2] - 1) : -_normal * _thickness;
            Vector3D c = _colDir * _colSp, r = _rowDir * _rowSp;
            var o = ldt.gImagePositionFirst;
            _toPatient = new Matrix3D(c.X, c.Y, c.Z, 0, r.X, r.Y, r.Z, 0, _sliceStep.X, _sliceStep.Y, _sliceStep.Z, 0, o.X, o.Y, o.Z, 1);
            _toVoxel = _toPatient;
            _toVoxel.Invert();
        }

        public Point3D ToPatient(Vector3D voxel) => _toPatient.Transform((Point3D)voxel);
        public Vector3D ToVoxel(Point3D patient) => (Vector3D)_toVoxel.Transform(patient);
    }
}
