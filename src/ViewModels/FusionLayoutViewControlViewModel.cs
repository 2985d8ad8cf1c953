using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Melvevan.WS.Model;
using ViewerControlLayout.Interactors;
using ViewerControlLayout.ROIModels;
using ViewerControlLayout.Views;

namespace ViewerControlLayout.ViewModels
{
    /// <summary>
    /// Base of the fusion layout view model: the layout view and its grid size, the cells
    /// (ViewerLayoutMgr), the scenes and loaded series (ViewerSceneMgr), the active cell, the
    /// current tool and what the tools read. The layout view's DataContext is this view model,
    /// which is how a tool finds it from its canvas.
    /// </summary>
    public abstract class FusionLayoutViewControlViewModel
    {
        protected int _lastRow = 1;
        protected int _lastColumn = 1;
        protected Dispatcher _dispatcher;

        protected FusionLayoutViewControlViewModel(DisplayTabType pTabType, IDicomCornerInfoRepository pRepo)
            : this(new FusionLayoutViewControl(), pTabType, pRepo)
        {
        }

        protected FusionLayoutViewControlViewModel(FusionLayoutViewControl pLayoutView, DisplayTabType pTabType, IDicomCornerInfoRepository pRepo)
        {
            CDMType = pTabType;
            ViewerLayoutMgr = new FusionLayoutMgr(pTabType);
            LayoutView = pLayoutView;
            LayoutView.DataContext = this;
            LayoutView.MouseWheel += LayoutView_MouseWheel;
            LayoutView.PreviewMouseDown += LayoutView_PreviewMouseDown;
            _dispatcher = LayoutView.Dispatcher;
        }

        public FusionLayoutViewControl LayoutView { get; private set; }
        public DisplayTabType CDMType { get; private set; }
        public int Row { get; set; } = 1;
        public int Column { get; set; } = 1;
        public FusionSceneMgr ViewerSceneMgr { get; } = new FusionSceneMgr();
        public FusionLayoutMgr ViewerLayoutMgr { get; private set; }

        /// <summary>
        /// The cell last pressed, whose plane and imaging type the synchronisation modes and the
        /// window tools go by.
        /// </summary>
        public FusionViewerCell ActiveViewerCell { get; set; }
        public FusionScene CurrentActiveScene => ActiveViewerCell?.ActiveScene;
        public FusionInteractorMgr.InteractorType CurrentInteractorType { get; private set; } = FusionInteractorMgr.InteractorType.IT_DEFAULT;

        /// <summary>
        /// Pan, zoom and window go to every cell when set, or to the selected series' cells when
        /// a series is selected; otherwise the synchronisation mode decides.
        /// </summary>
        public bool IsSynchronize { get; set; }
        public bool IsSeriesSelected { get; set; }
        public string SelectedSeriesInstanceUID { get; set; }
        public List<int> SelectedIndex { get; } = new List<int>();
        public int CurrentPageIndex { get; set; } = 1;

        public bool IsViewerCellInSeries(FusionScene pScene)
        {
            return pScene != null && pScene.DicomInfo.SeriesInstanceUid == SelectedSeriesInstanceUID;
        }

        /// <summary>
        /// The drawing area size of a cell in the current grid, which is each scene's viewport.
        /// </summary>
        public Size GetSceneViewport()
        {
            return LayoutView.GetCellSize(Row, Column);
        }

        /// <summary>
        /// Gives every displayed cell the tool; the layout manager keeps the volume cell and the
        /// plane cells apart.
        /// </summary>
        public void ChangeInteractor(FusionInteractorMgr.InteractorType pType)
        {
            CurrentInteractorType = pType;
            ViewerLayoutMgr.ChangeInteractor(pType);
        }

        /// <summary>
        /// Fills the cell's corner information (zoom, the slice's DICOM values) and its ruler
        /// (font size for the cell size, zoom, pixel length) from the scene it shows.
        /// </summary>
        public void ChangeCurrentDisplayedInfo(FusionScene pScene, FusionViewerControl pViewer)
        {
            var info = pViewer.GetDicomInfoView()?.DataContext as FusionDicomInformationViewModel;
            var ruler = pViewer.GetRulerControlView()?.DataContext as FusionRulerControlViewModel;
            ruler?.AdjustTextFontSize(pViewer.DrawingArea.Width, pViewer.DrawingArea.Height);
            if (pScene == null) return;
            info?.SetZoomRatio(pScene);
            info?.SetDicomInfo(pScene.GetSceneImage()?.GetDatasetByRef());
            ruler?.SetZoomRatio(pScene.Scale);
            ruler?.SetPixelLength(pScene.GetSceneImage());
        }

        /// <summary>
        /// Rebuilds the cells for a grid of row by col.
        /// </summary>
        public abstract void ChangeLayout(int row, int col, int displayedSceneIndex);

        protected abstract void LayoutView_MouseWheel(object sender, MouseWheelEventArgs e);

        private void LayoutView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var cell = ViewerLayoutMgr.DisplayedCells.FirstOrDefault(c => c.GetViewer().IsMouseOver);
            if (cell != null)
            {
                ActiveViewerCell = cell;
            }
        }
    }
}
