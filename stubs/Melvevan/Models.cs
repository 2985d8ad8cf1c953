// Stand-in for the workstation library's models (Melvevan.WS.Model): window presets, series pictorials, patient sex,
// the host's settings and folders.
using System;
using System.Collections.Generic;
using System.IO;
using Melvevan.WS.Model.Mvvm;

namespace Melvevan.WS.Model
{
    /// <summary>A window width/level preset, stored as text as the workstation keeps it.</summary>
    public class WWWLModel : BindableObject
    {
        /// <summary>Id of the list's last entry, the one that opens the preset editor.</summary>
        public const string SettingId = "setting";

        private string _id, _name, _ww, _wl, _shortcutKey;
        public string Id { get => _id; set => SetProperty(ref _id, value); }
        public string Name { get => _name; set => SetProperty(ref _name, value); }
        public string WW { get => _ww; set => SetProperty(ref _ww, value); }
        public string WL { get => _wl; set => SetProperty(ref _wl, value); }
        public string ShortcutKey { get => _shortcutKey; set => SetProperty(ref _shortcutKey, value); }

        /// <summary>An empty, unsaved preset (Id "-1"); a new object each time, so edits to one do not leak.</summary>
        public static WWWLModel NullWindow => new WWWLModel { Id = "-1", Name = "", WW = "", WL = "", ShortcutKey = "" };

        public bool IsSetting() => Id == SettingId;

        public override string ToString() => Name;
    }

    public interface IDefaultWindowRepository
    {
        /// <summary>The image's own window ("NaN"), the stored presets in Id order, then the settings entry.</summary>
        IEnumerable<WWWLModel> GetDefaultWindows();
        /// <summary>Stores a preset; Id "-1" (or none) gets a new Id. Returns the stored preset.</summary>
        WWWLModel SaveWindow(WWWLModel model);
        void DeleteWindow(string id);
    }

    /// <summary>Corner-information settings that the fusion layout is given.</summary>
    public interface IDicomCornerInfoRepository { }

    /// <summary>One series as the study browser lists it.</summary>
    public class PictorialModel
    {
        public string PatientID { get; set; }
        public string PatientName { get; set; }
        public string StudyInstanceUID { get; set; }
        public string SeriesInstanceUID { get; set; }
        public string SeriesDescription { get; set; }
        public string BodyPartExamined { get; set; }
        public int ImageCount { get; set; }
    }

    public enum Sexs { M }

    /// <summary>The host's settings, read from environment variables.</summary>
    public class CommonDefine
    {
        public static CommonDefine Instance { get; } = new CommonDefine();

        /// <summary>True when VIEWER_REPORT_WS is 1 or true: images saved for the report are also uploaded.</summary>
        public bool IsReportWS
        {
            get
            {
                string v = Environment.GetEnvironmentVariable("VIEWER_REPORT_WS");
                return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
            }
        }

        public string GetWebReportUserID() => Environment.GetEnvironmentVariable("VIEWER_REPORT_USER") ?? Environment.UserName;
    }

    /// <summary>The host's folders, all under <see cref="DataFolder"/>.</summary>
    public static class FilePaths
    {
        /// <summary>VIEWER_DATA_DIR, or ViewerControlLayout under the user's local application data.</summary>
        public static string DataFolder =>
            Environment.GetEnvironmentVariable("VIEWER_DATA_DIR") is string d && d.Length > 0 ? d
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ViewerControlLayout");

        public static string TempImageFolderForReport => Path.Combine(DataFolder, "ReportTemp");
        public static string TempImageFolderForWebReport => Path.Combine(DataFolder, "WebReportTemp");
        /// <summary>The stand-in's image store: one folder a study, one a series.</summary>
        public static string DicomStoreFolder => Path.Combine(DataFolder, "Store");
        public static string WindowPresetsFile => Path.Combine(DataFolder, "WindowPresets.json");
    }
}
