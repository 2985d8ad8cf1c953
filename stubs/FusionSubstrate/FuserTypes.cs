// Plain stand-in for the FusionSubstrate fusion engine (FusionSubstrate.Fuser): its enums, the volume
// placement LDT, the PT tag reader DicomFuserInfo and FuseStatics, which turns PT pixel values
// into body-weight SUV (decay corrected to the series time) and SUV ranges into pixel windows.
using System;
using System.Globalization;
using System.Windows.Media.Media3D;
using Dicom;

namespace FusionSubstrate.Fuser
{
    public enum FuserPlanes { PLANE_TRA, PLANE_SAG, PLANE_COR }

    public enum EPlaneType { PLANE_VOL }

    /// <summary>Which setting changed before an image is asked for again.</summary>
    public enum ERefreshType { ALL, SUV_RANGE, PALETTE, BG_IMAGE, FUSE_RATIO }

    public enum EPaletteTypes { EPT_HotIron, EPT_Rainbow, EPT_Gray }

    /// <summary>Manual registration: reset the offset along one axis (COR: X, SAG: Y, TRA: Z), all, or none.</summary>
    public enum FusionLdtType { PLT_NONE, PLT_COR, PLT_SAG, PLT_TRA, PLT_ZERO }

    /// <summary>Placement of a volume: patient position (mm) of the first voxel of its first and last slice.</summary>
    public struct LDT
    {
        public Point3D gImagePositionFirst;
        public Point3D gImagePositionLast;
    }

    /// <summary>The tags of one dataset that the fuser and the SUV rules read.</summary>
    public class DicomFuserInfo
    {
        public const string PT_MODALITY = "PT";
        public const string CT_MODALITY = "CT";

        private readonly DicomDataset _ds;

        public DicomFuserInfo(DicomDataset ds)
        {
            _ds = ds;
        }

        public static string GetDcmModality(DicomDataset ds) => ds != null && ds.TryGetString(DicomTag.Modality, out var m) ? m.Trim() : string.Empty;

        public string SliceLocation => Text(_ds, DicomTag.SliceLocation);
        public string BodyPartExamined => Text(_ds, DicomTag.BodyPartExamined) ?? string.Empty;
        /// <summary>Rescale slope and intercept as written; absent tags mean no rescale (1 and 0).</summary>
        public string RescaleSlope => Text(_ds, DicomTag.RescaleSlope) ?? "1";
        public string RescaleIntercept => Text(_ds, DicomTag.RescaleIntercept) ?? "0";

        internal double Slope => Number(_ds, DicomTag.RescaleSlope, 1);
        internal double Intercept => Number(_ds, DicomTag.RescaleIntercept, 0);

        /// <summary>
        /// SUV per unit of activity concentration (Bq/ml): weight in g over the injected dose decayed
        /// from the injection time to the series (else acquisition) time. False when a tag is missing.
        /// </summary>
        internal bool TryGetSuvFactor(out double factor)
        {
            factor = 0;
            if (_ds == null || !_ds.TryGetSequence(DicomTag.RadiopharmaceuticalInformationSequence, out var seq) || seq.Items.Count == 0) return false;
            var drug = seq.Items[0];
            double weight = Number(_ds, DicomTag.PatientWeight, 0), dose = Number(drug, DicomTag.RadionuclideTotalDose, 0);
            double halfLife = Number(drug, DicomTag.RadionuclideHalfLife, 0);
            double? start = Seconds(Text(drug, DicomTag.RadiopharmaceuticalStartTime));
            double? scan = Seconds(Text(_ds, DicomTag.SeriesTime)) ?? Seconds(Text(_ds, DicomTag.AcquisitionTime));
            if (weight <= 0 || dose <= 0 || halfLife <= 0 || start == null || scan == null) return false;
            double elapsed = scan.Value - start.Value;
            if (elapsed < 0) elapsed += 86400; // injected before midnight
            factor = weight * 1000.0 / (dose * Math.Pow(2, -elapsed / halfLife));
            return true;
        }

        private static string Text(DicomDataset ds, DicomTag tag) =>
            ds != null && ds.TryGetString(tag, out var s) && !string.IsNullOrWhiteSpace(s) ? s.Split('\\')[0].Trim() : null;

        internal static double Number(DicomDataset ds, DicomTag tag, double absent) =>
            double.TryParse(Text(ds, tag), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : absent;

        /// <summary>A DICOM time (HHMMSS.frac, or the old HH:MM:SS) as seconds after midnight.</summary>
        private static double? Seconds(string tm)
        {
            tm = tm?.Replace(":", "");
            if (tm == null || tm.Length < 4 || !int.TryParse(tm.Substring(0, 2), out int h) || !int.TryParse(tm.Substring(2, 2), out int m)) return null;
            double s = 0;
            if (tm.Length > 4 && !double.TryParse(tm.Substring(4), NumberStyles.Float, CultureInfo.InvariantCulture, out s)) return null;
            return h * 3600 + m * 60 + s;
        }
    }

    public static class FuseStatics
    {
        /// <summary>SUV of a stored PT pixel value: rescaled to activity concentration, then body-weight SUV.</summary>
        public static bool CalculateSUValueFromPixel(DicomFuserInfo info, double pixel, out double suv)
        {
            suv = 0;
            if (info == null || !info.TryGetSuvFactor(out double factor)) return false;
            suv = (pixel * info.Slope + info.Intercept) * factor;
            return true;
        }

        /// <summary>The stored-pixel window (width, level) that spans the SUV range low..high; unchanged when SUV cannot be worked out.</summary>
        public static bool CalculatePETWindowingPixel(DicomFuserInfo info, double low, double high, ref double width, ref double level)
        {
            if (info == null || !info.TryGetSuvFactor(out double factor)) return false;
            double lo = (low / factor - info.Intercept) / info.Slope, hi = (high / factor - info.Intercept) / info.Slope;
            width = hi - lo;
            level = (hi + lo) / 2;
            return true;
        }
    }
}
