// Stand-in for the workstation's services (Melvevan.WS.Service): the DICOM store with its import, and the Autofac
// container that hands out the stand-in services.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Dicom;
using Melvevan.WS.Model;
using Melvevan.WS.Repository;

namespace Melvevan.WS.Service
{
    public interface IDicomMedia
    {
        Task ImportFromDirectoryAsync(DirectoryInfo directory);
    }

    /// <summary>
    /// The store is a folder (FilePaths.DicomStoreFolder by default): &lt;StudyInstanceUID&gt;\&lt;SeriesInstanceUID&gt;\&lt;SOPInstanceUID&gt;.dcm.
    /// </summary>
    public class DicomStore : IDicomMedia, IStudySearchModel
    {
        private readonly string _root;

        public DicomStore() : this(FilePaths.DicomStoreFolder) { }
        public DicomStore(string root) { _root = root; }

        /// <summary>Copies every DICOM file of the folder and its subfolders into the store, filed by its UIDs.</summary>
        public Task ImportFromDirectoryAsync(DirectoryInfo directory) => Task.Run(() =>
        {
            foreach (var file in directory.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                var ds = DicomFile.Open(file.FullName).Dataset;
                string series = Path.Combine(_root, ds.GetString(DicomTag.StudyInstanceUID), ds.GetString(DicomTag.SeriesInstanceUID));
                Directory.CreateDirectory(series);
                file.CopyTo(Path.Combine(series, ds.GetString(DicomTag.SOPInstanceUID) + ".dcm"), true);
            }
        });

        /// <summary>One record a series of the study, read from the series' first file.</summary>
        public IEnumerable<SeriesRecord> SearchSeriesOfStudy(string studyInstanceUID)
        {
            string study = Path.Combine(_root, studyInstanceUID ?? "");
            if (string.IsNullOrEmpty(studyInstanceUID) || !Directory.Exists(study)) return Enumerable.Empty<SeriesRecord>();
            var records = new List<SeriesRecord>();
            foreach (string series in Directory.GetDirectories(study))
            {
                string[] files = Directory.GetFiles(series, "*.dcm");
                if (files.Length == 0) continue;
                var ds = DicomFile.Open(files[0]).Dataset;
                records.Add(new SeriesRecord { SeriesNumber = ds.GetSingleValueOrDefault(DicomTag.SeriesNumber, "") });
            }
            return records;
        }
    }

    /// <summary>Builds, once, the container in which the stand-in services are registered.</summary>
    public static class ContainerManager
    {
        private static readonly object Gate = new object();
        private static IContainer _container;

        public static IContainer GetContainer()
        {
            lock (Gate)
            {
                if (_container != null) return _container;
                var builder = new ContainerBuilder();
                builder.Register<IDefaultWindowRepository>(c => new DefaultWindowRepository()).SingleInstance();
                builder.Register<IReportTemp>(c => new ReportTemp()).SingleInstance();
                builder.Register(c => new DicomStore()).As<IDicomMedia>().As<IStudySearchModel>().SingleInstance();
                return _container = builder.Build();
            }
        }
    }
}
