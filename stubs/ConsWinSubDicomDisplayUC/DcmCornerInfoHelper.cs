// Stand-in for ConsWinSubDicomDisplayUC's corner-information helper: the texts MyDicomRead shows in the four
// corners of an image, read from the dataset's tags, plus the window and zoom lines.
using System.Collections.Generic;
using System.Globalization;
using Dicom;

namespace ConsWinSubDicomDisplayUC
{
    public interface IDcmCornerInfoHelper
    {
        /// <summary>Top-left, top-right, bottom-left and bottom-right texts for a dataset.</summary>
        IList<string> GetCornerInfo(DicomDataset dataset);
        string GetWWWLInfo(double ww, double wl);
        string GetZoomInfo(double zoom);
    }

    public class DcmCornerInfoHelper : IDcmCornerInfoHelper
    {
        private static readonly DicomTag StudyDate = new DicomTag(0x0008, 0x0020);

        public IList<string> GetCornerInfo(DicomDataset ds)
        {
            string date = Tag(ds, StudyDate);
            if (date.Length == 8) date = date.Substring(0, 4) + "-" + date.Substring(4, 2) + "-" + date.Substring(6, 2);
            return new[]
            {
                Tag(ds, DicomTag.PatientName).Replace('^', ' ') + "\n" + Tag(ds, DicomTag.PatientID),
                date + "\n" + Tag(ds, DicomTag.Modality) + " " + Tag(ds, DicomTag.SeriesDescription),
                "Se: " + Tag(ds, DicomTag.SeriesNumber) + "\nIm: " + Tag(ds, DicomTag.InstanceNumber),
                Tag(ds, DicomTag.SliceThickness).Length > 0 ? "ST: " + Tag(ds, DicomTag.SliceThickness) + " mm" : string.Empty,
            };
        }

        public string GetWWWLInfo(double ww, double wl)
        {
            return string.Format(CultureInfo.InvariantCulture, "WW: {0:0} WL: {1:0}", ww, wl);
        }

        public string GetZoomInfo(double zoom)
        {
            return string.Format(CultureInfo.InvariantCulture, "Zoom: {0:0.00}", zoom);
        }

        private static string Tag(DicomDataset ds, DicomTag tag)
        {
            return ds != null && ds.TryGetString(tag, out string value) ? value.Trim() : string.Empty;
        }
    }
}
