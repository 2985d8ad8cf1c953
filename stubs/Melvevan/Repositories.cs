// Stand-in for the workstation's report store and study search (Melvevan.WS.Repository): folder-based, see FilePaths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Dicom;
using Melvevan.WS.Model;

namespace Melvevan.WS.Repository
{
    public interface IPatientUID
    {
        string UID { get; }
    }

    public interface IReportTemp
    {
        IPatientUID CreatePatientInfo(DicomDataset dataset);
        /// <summary>Saves the picture as FilePaths.TempImageFolderForReport\&lt;patientUID&gt;\&lt;fileName or time&gt;.&lt;format&gt;.</summary>
        void SavePictureForPaitent(BitmapSource image, string patientUID, string format, string fileName);
    }

    public class SeriesRecord
    {
        public string SeriesNumber { get; set; }
    }

    public interface IStudySearchModel
    {
        IEnumerable<SeriesRecord> SearchSeriesOfStudy(string studyInstanceUID);
    }

    public class PatientUID : IPatientUID
    {
        public string UID { get; set; }
    }

    public class ReportTemp : IReportTemp
    {
        /// <summary>The patient's UID is the Patient ID made safe for a folder name, or the study UID when there is none.</summary>
        public IPatientUID CreatePatientInfo(DicomDataset dataset)
        {
            string id = dataset.GetSingleValueOrDefault(DicomTag.PatientID, "").Trim();
            if (id.Length == 0) id = dataset.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, "");
            return new PatientUID { UID = string.Concat(id.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == '\\' ? '_' : c)) };
        }

        public void SavePictureForPaitent(BitmapSource image, string patientUID, string format, string fileName)
        {
            format = (format ?? "bmp").TrimStart('.').ToLowerInvariant();
            BitmapEncoder encoder = format switch
            {
                "png" => new PngBitmapEncoder(),
                "jpg" or "jpeg" => new JpegBitmapEncoder(),
                "gif" => new GifBitmapEncoder(),
                "tif" or "tiff" => new TiffBitmapEncoder(),
                _ => new BmpBitmapEncoder(),
            };
            encoder.Frames.Add(BitmapFrame.Create(image));
            string folder = Path.Combine(FilePaths.TempImageFolderForReport, patientUID);
            Directory.CreateDirectory(folder);
            using var stream = File.Create(Path.Combine(folder, (fileName ?? DateTime.Now.ToString("yyyyMMddHHmmssfff")) + "." + format));
            encoder.Save(stream);
        }
    }
}
