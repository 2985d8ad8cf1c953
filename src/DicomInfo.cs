/*
 * Holds a flat set of identifying DICOM attributes as strings, filled from a DICOM dataset by
 * LoadFrom and copied with Clone. The constructor sets every property to an empty string, so
 * readers never see null before LoadFrom runs. LoadFrom then overwrites all eleven properties in
 * one pass.
 */
using Dicom;

namespace ViewerControlLayout
{
    public class DicomInfo
    {
        public string ImageInstanceUid { get; set; }

        public string SeriesInstanceUid { get; set; }

        public string StudyInstanceUid { get; set; }

        public string SeriesNumber { get; set; }

        public string InstanceNumber { get; set; }

        public string PatientID { get; set; }

        public string PatientName { get; set; }

        public string Modality { get; set; }

        public string PatientSex { get; set; }

        public string PatientBodyPartExamined { get; set; }

        public string InstitutionName { get; set; }

        public DicomInfo()
        {
            ImageInstanceUid = "";
            SeriesInstanceUid = "";
            StudyInstanceUid = "";
            SeriesNumber = "";
            InstanceNumber = "";
            PatientID = "";
            PatientName = "";
            Modality = "";
            PatientSex = "";
            PatientBodyPartExamined = "";
            InstitutionName = "";
        }

        /// <summary>
        /// SOP Instance UID is read first with GetSingleValue, which throws when the tag is absent,
        /// so a dataset without it leaves every property unchanged. Each other tag falls back to an
        /// empty string when it is missing.
        /// </summary>
        public void LoadFrom(DicomDataset dataset)
        {
            ImageInstanceUid = dataset.GetSingleValue<string>(DicomTag.SOPInstanceUID);
            StudyInstanceUid = dataset.GetSingleValueOrDefault<string>(DicomTag.StudyInstanceUID,string.Empty);
            SeriesInstanceUid = dataset.GetSingleValueOrDefault<string>(DicomTag.SeriesInstanceUID, string.Empty);   
            SeriesNumber = dataset.GetSingleValueOrDefault<string>(DicomTag.SeriesNumber, string.Empty);    
            InstanceNumber = dataset.GetSingleValueOrDefault<string>(DicomTag.InstanceNumber, string.Empty);
            PatientID = dataset.GetSingleValueOrDefault<string>(DicomTag.PatientID, string.Empty);
            PatientName = dataset.GetSingleValueOrDefault<string>(DicomTag.PatientName, string.Empty);
            Modality = dataset.GetSingleValueOrDefault<string>(DicomTag.Modality, string.Empty);
            PatientSex = dataset.GetSingleValueOrDefault<string>(DicomTag.PatientSex, string.Empty);
            PatientBodyPartExamined = dataset.GetSingleValueOrDefault<string>(DicomTag.BodyPartExamined, string.Empty);
            InstitutionName = dataset.GetSingleValueOrDefault<string>(DicomTag.InstitutionName, string.Empty);
        }

        /// <summary>
        /// MemberwiseClone gives a shallow copy, and since every property is an immutable string,
        /// changing the copy never affects the original. The result is typed object, so callers
        /// cast it back to DicomInfo.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
