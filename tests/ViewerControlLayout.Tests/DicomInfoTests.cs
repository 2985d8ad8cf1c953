/*
 * Checks that DicomInfo.LoadFrom copies study, series, instance and patient tags from a fo-dicom
 * dataset into string properties. The first test reads a dataset back from a saved DICOM file. The
 * second uses a dataset holding only the SOP instance UID: absent tags become empty strings, and
 * removing that UID makes LoadFrom throw.
 */
using System;
using System.IO;
using Dicom;
using Xunit;

namespace ViewerControlLayout.Tests
{
    public class DicomInfoTests
    {
        [Fact]
        public void LoadFromReadsStudySeriesAndPatientFactsOfAPart10File()
        {
            var ds = new DicomDataset();
            ds.AddOrUpdate(DicomTag.SOPClassUID, "1.2.840.10008.5.1.4.1.1.2");
            ds.AddOrUpdate(DicomTag.SOPInstanceUID, "1.2.3.4.5");
            ds.AddOrUpdate(DicomTag.StudyInstanceUID, "1.2.3");
            ds.AddOrUpdate(DicomTag.SeriesInstanceUID, "1.2.3.4");
            ds.AddOrUpdate(DicomTag.SeriesNumber, "7");
            ds.AddOrUpdate(DicomTag.InstanceNumber, "12");
            ds.AddOrUpdate(DicomTag.PatientID, "P001");
            ds.AddOrUpdate(DicomTag.PatientName, "Doe^John");
            ds.AddOrUpdate(DicomTag.Modality, "CT");
            ds.AddOrUpdate(DicomTag.PatientSex, "M");
            ds.AddOrUpdate(DicomTag.BodyPartExamined, "CHEST");
            ds.AddOrUpdate(DicomTag.InstitutionName, "Clinic");
            // N format gives 32 hex digits, so each run writes its own file in the temp folder.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dcm");
            new DicomFile(ds).Save(path);
            try
            {
                var info = new DicomInfo();
                info.LoadFrom(DicomFile.Open(path).Dataset);

                Assert.Equal("1.2.3.4.5", info.ImageInstanceUid);
                Assert.Equal("1.2.3", info.StudyInstanceUid);
                Assert.Equal("1.2.3.4", info.SeriesInstanceUid);
                Assert.Equal("7", info.SeriesNumber);
                Assert.Equal("12", info.InstanceNumber);
                Assert.Equal("P001", info.PatientID);
                Assert.Equal("Doe^John", info.PatientName);
                Assert.Equal("CT", info.Modality);
                Assert.Equal("M", info.PatientSex);
                // Two properties are named differently from their tags: BodyPartExamined lands in
                // PatientBodyPartExamined and SOPInstanceUID in ImageInstanceUid.
                Assert.Equal("CHEST", info.PatientBodyPartExamined);
                Assert.Equal("Clinic", info.InstitutionName);
            }
            finally
            {
                // This runs even when an assertion fails, so the temp file does not outlive the
                // test.
                File.Delete(path);
            }
        }

        [Fact]
        public void MissingOptionalTagsBecomeEmptyButAMissingSopInstanceUidThrows()
        {
            var ds = new DicomDataset();
            ds.AddOrUpdate(DicomTag.SOPInstanceUID, "1.2.3.4.5");
            var info = new DicomInfo();
            info.LoadFrom(ds);
            Assert.Equal("1.2.3.4.5", info.ImageInstanceUid);
            Assert.Equal("", info.SeriesInstanceUid);
            Assert.Equal("", info.PatientName);

            ds.Remove(DicomTag.SOPInstanceUID);
            // The same dataset is reused with its one tag removed; ThrowsAny passes for an
            // exception of any type.
            Assert.ThrowsAny<Exception>(() => new DicomInfo().LoadFrom(ds));
        }
    }
}
