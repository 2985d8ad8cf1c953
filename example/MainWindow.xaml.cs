using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dicom;
using FusionSubstrate.Models;
using ViewerControlLayout.Interactors;
using ViewerControlLayout.Models;
using ViewerControlLayout.ViewModels;

namespace ViewerControlLayout.Example
{
    /// <summary>
    /// Left: the fusion viewer on the anatomical and PT folders. Right: the 3D viewer on the third folder.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly LayoutViewControlFusionViewModel _fusion;
        private readonly ViewControl3DViewModel _viewer3D;

        public MainWindow(string anatomicalFolder, string ptFolder, string folder3D)
        {
            InitializeComponent();
            // No corner-info repository: the fusion view model takes one but does not use it.
            _fusion = new LayoutViewControlFusionViewModel(FusionView, null, VolumeModality.PT);
            // The cells fill the layout's whole width (GetCellSize takes no scroll bar off), so its scroll bar goes.
            FusionView.DisableScrollBar();
            // Lays out its volume cell and three plane cells itself.
            _viewer3D = new ViewControl3DViewModel(View3D, Dispatcher);
            // Window presets for the 3D viewer, and its F1-F12 preset keys.
            _viewer3D.LoadWindows();
            KeyDown += _viewer3D.MainGrid3D_KeyDown;
            Tools.ItemsSource = Enum.GetValues(typeof(FusionInteractorMgr.InteractorType));

            Loaded += async (sender, e) =>
            {
                _fusion.UpdateLayoutTuplesInfo(FusionLayout.LT_2x2);
                _fusion.ChangeLayout(_fusion.Row, _fusion.Column, 0);
                _fusion.SelectedCTSeriesInstanceUID = LoadSeries(anatomicalFolder);
                _fusion.SelectedPTSeriesInstanceUID = LoadSeries(ptFolder);
                // The fusion volume cell reads the default VR preset as a fusion preset (its own value scale).
                var lut = new FusionVrtLUT(Directory.GetFiles(AppContext.BaseDirectory + "/../data/lut/DEFAULT", "*jpg").First());
                await _fusion.InitializeAsync(lut, Dispatcher, Volume3DType.MIP, false, PresetSUVType.DEF_PRESET, null);
                Tools.SelectedItem = FusionInteractorMgr.InteractorType.IT_WWWL;

                _viewer3D.Display(folder3D);
            };
        }

        /// <summary>
        /// Hands a folder's DICOM files to the scene manager under their series UID.
        /// </summary>
        private string LoadSeries(string folder)
        {
            var files = Directory.GetFiles(folder).ToList();
            string uid = DicomFile.Open(files[0]).Dataset.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, "");
            _fusion.ViewerSceneMgr.ResetSeriesDicoms(uid, files);
            return uid;
        }

        private void Tools_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _fusion.ChangeInteractor((FusionInteractorMgr.InteractorType)Tools.SelectedItem);
        }
    }
}
