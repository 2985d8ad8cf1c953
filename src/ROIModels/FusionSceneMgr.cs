using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Dicom;

namespace ViewerControlLayout.ROIModels
{
    /// <summary>
    /// The fusion layout's scenes, one per layout cell in layout order, and the loaded series'
    /// DICOM files by series instance UID.
    /// </summary>
    public class FusionSceneMgr
    {
        private readonly Dictionary<string, List<DicomFile>> _seriesDicoms = new Dictionary<string, List<DicomFile>>();

        public List<FusionScene> SceneCollection { get; set; } = new List<FusionScene>();

        public IEnumerable<IGrouping<string, FusionScene>> SceneGroupBySeriesUID
        {
            get { return SceneCollection.GroupBy(s => s.DicomInfo.SeriesInstanceUid); }
        }

        /// <summary>
        /// Loads the series' files, replacing what was loaded before under that UID.
        /// </summary>
        public void ResetSeriesDicoms(string pSeriesUID, List<string> pFiles)
        {
            _seriesDicoms[pSeriesUID] = pFiles.Select(f => DicomFile.Open(f)).ToList();
        }

        /// <summary>
        /// The loaded files of a series, empty for an unknown or null UID.
        /// </summary>
        public IEnumerable<DicomFile> GetSeriesDicoms(string pSeriesUID)
        {
            List<DicomFile> files;
            return pSeriesUID != null && _seriesDicoms.TryGetValue(pSeriesUID, out files) ? files : Enumerable.Empty<DicomFile>();
        }

        /// <summary>
        /// Puts the scene of a new slice in the place of cell pIndex; pCount is the number of
        /// layout cells. The cell's window goes with it to the new scene.
        /// </summary>
        public void ReplaceFusionScene(int pIndex, FusionScene pScene, int pCount)
        {
            if (pIndex >= 0 && pIndex < pCount && pIndex < SceneCollection.Count)
            {
                pScene.WindowWidth = SceneCollection[pIndex].WindowWidth;
                pScene.WindowLevel = SceneCollection[pIndex].WindowLevel;
                SceneCollection[pIndex] = pScene;
            }
        }

        /// <summary>
        /// Pending pan deltas are screen pixels of the old cell size: they are scaled by the old
        /// to new cell size ratio, rows for Y and columns for X.
        /// </summary>
        public void UpdateSceneTranslation(double pRowScale, double pColScale)
        {
            foreach (var scene in SceneCollection)
            {
                scene.DeltaTranslation = new Vector(scene.DeltaTranslation.X * pColScale, scene.DeltaTranslation.Y * pRowScale);
            }
        }

        public void UpdateSceneViewport(Size pViewPort)
        {
            foreach (var scene in SceneCollection.Where(s => s.GetSceneImage() != null))
            {
                scene.UpdateViewPort(pViewPort);
            }
        }
    }
}
