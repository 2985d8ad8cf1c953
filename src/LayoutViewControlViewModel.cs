using ConsWinSubDicomDisplayUC;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace ViewerControlLayout
{
    /// <summary>
    /// Base of the layout view models: the layout view (whose DataContext it is, so mouse handlers
    /// find it from the view), its cells, its scenes and loaded series, the active cell, the
    /// selection, and the click events and windowing sent to every scene or to the shift-selection.
    /// </summary>
    public class LayoutViewControlViewModel
    {
        public LayoutViewControlViewModel(LayoutViewControl layoutView, DisplayTabType cdmType)
        {
            CDMType = cdmType;
            LayoutView = layoutView;
            LayoutView.DataContext = this;
            LayoutView.PreviewMouseDown += LayoutView_PreviewMouseDown;
        }

        public LayoutViewControl LayoutView { get; }
        public DisplayTabType CDMType { get; }
        public SceneMgr ViewerSceneMgr { get; } = new SceneMgr();
        public LayoutMgr ViewerLayoutMgr { get; } = new LayoutMgr();

        /// <summary>
        /// Image count of each loaded series, by series instance UID.
        /// </summary>
        public Dictionary<string, int> ImageCounts { get; } = new Dictionary<string, int>();

        public string SelectedSeriesInstanceUID { get; set; }
        public bool IsSeriesSelected { get; set; }

        /// <summary>
        /// Indexes into ViewerSceneMgr.SceneCollection of the scenes picked with shift.
        /// </summary>
        public List<int> SelectedIndex { get; } = new List<int>();

        /// <summary>
        /// The cell last pressed.
        /// </summary>
        public ViewerCell ActiveViewerCell { get; set; }
        public ViewerControl ActiveViewer => ActiveViewerCell?.GetViewer();
        public Scene CurrentActiveScene => ActiveViewerCell?.ActiveScene;

        /// <summary>
        /// The window last given to all series.
        /// </summary>
        public double WindowWidth { get; set; }
        public double WindowLevel { get; set; }
        public bool IsChangeWWWL { get; set; }

        public bool IsViewerCellInSeries(Scene scene)
        {
            return scene != null && scene.DicomInfo.SeriesInstanceUid == SelectedSeriesInstanceUID;
        }

        /// <summary>
        /// The shift-selected scenes, or else the active cell's scene.
        /// </summary>
        public IEnumerable<Scene> GetSelectedScenes()
        {
            var scenes = ViewerSceneMgr.SceneCollection;
            if (SelectedIndex.Count > 0)
                return SelectedIndex.Where(i => i >= 0 && i < scenes.Count).Select(i => scenes[i]).ToList();
            return CurrentActiveScene == null ? new List<Scene>() : new List<Scene> { CurrentActiveScene };
        }

        public void UpdateClickEventForAllSeries(ClickEventState state)
        {
            ViewerSceneMgr.SceneCollection.ForEach(s => s.UpdateClickEventState(state));
        }

        public void UpdateClickEventForShiftSelect(ClickEventState state)
        {
            foreach (var scene in GetSelectedScenes())
                scene.UpdateClickEventState(state);
        }

        public void ApplyWWAndWLForAllSeries(double ww, double wl)
        {
            ViewerSceneMgr.SceneCollection.ForEach(s => s.ApplyWWWL(ww, wl));
        }

        public void ApplyWWAndWLForShiftSelect(double ww, double wl)
        {
            foreach (var scene in GetSelectedScenes())
                scene.ApplyWWWL(ww, wl);
        }

        private void LayoutView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var cell = ViewerLayoutMgr.DisplayedCells.FirstOrDefault(c => c.GetViewer().IsMouseOver);
            if (cell != null)
                ActiveViewerCell = cell;
        }
    }
}
