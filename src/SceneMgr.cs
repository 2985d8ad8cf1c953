using ConsWinSubDicomDisplayUC;
using Dicom;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ViewerControlLayout
{
    /// <summary>
    /// The scenes of a layout and the files of the loaded series, by series instance UID.
    /// </summary>
    public class SceneMgr
    {
        private readonly Dictionary<string, List<string>> _seriesFiles = new Dictionary<string, List<string>>();

        public List<Scene> SceneCollection { get; set; } = new List<Scene>();

        public IEnumerable<IGrouping<string, Scene>> SceneGroupBySeriesUID
        {
            get { return SceneCollection.GroupBy(s => s.DicomInfo.SeriesInstanceUid); }
        }

        /// <summary>
        /// Keeps the series' files, replacing what was kept before under that UID.
        /// </summary>
        public void ResetSeriesDicoms(string seriesUID, List<string> files)
        {
            _seriesFiles[seriesUID] = files;
        }

        /// <summary>
        /// Makes one scene of the viewport's size for every kept file: the selected series first, each
        /// series in instance-number order, every image set to the mouse state.
        /// </summary>
        public void SortSceneCollection(MouseEventState state, Size viewPort, string selectedSeriesUID)
        {
            SceneCollection = _seriesFiles.OrderBy(s => s.Key == selectedSeriesUID ? 0 : 1)
                .SelectMany(s => s.Value.Select(f => DicomFile.Open(f).Dataset)
                    .OrderBy(d => d.GetSingleValueOrDefault(DicomTag.InstanceNumber, 0)))
                .Select(d =>
                {
                    var scene = new Scene(viewPort);
                    scene.CreateMyDicomRead(d);
                    scene.UpdateMouseEventState(state);
                    return scene;
                }).ToList();
        }

        public void UpdateMouseEventState(MouseEventState state)
        {
            SceneCollection.ForEach(s => s.UpdateMouseEventState(state));
        }

        public void StopImageOperation()
        {
            SceneCollection.ForEach(s => s.StopImageOperation());
        }
    }
}
