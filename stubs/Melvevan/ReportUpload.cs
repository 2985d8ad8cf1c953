// Stand-in for the workstation's report upload (SFTPHelper): "uploads" by copying into a folder that a setting names.
using System;
using System.IO;
using Melvevan.WS.Model;

namespace Melvevan.WS.Service
{
    public class SFTPHelper
    {
        /// <summary>VIEWER_REPORT_UPLOAD_DIR, or Upload under the data folder.</summary>
        private string UploadFolder { get; } =
            Environment.GetEnvironmentVariable("VIEWER_REPORT_UPLOAD_DIR") is string d && d.Length > 0 ? d : Path.Combine(FilePaths.DataFolder, "Upload");

        /// <summary>The report service's submit address, from VIEWER_REPORT_URL (empty when not set).</summary>
        public string reportSubmitURL { get; } = Environment.GetEnvironmentVariable("VIEWER_REPORT_URL") ?? "";

        /// <summary>Where the last uploaded file now is.</summary>
        public string remotefilepath { get; private set; }

        public void UploadFile(string localFile)
        {
            Directory.CreateDirectory(UploadFolder);
            remotefilepath = Path.Combine(UploadFolder, Path.GetFileName(localFile));
            File.Copy(localFile, remotefilepath, true);
        }
    }
}
