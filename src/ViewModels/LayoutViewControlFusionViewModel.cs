/*
 * Drives a multi-cell fusion viewer that shows an anatomical series (typed MR) and a functional
 * series (typed PT) as fused planar slices and as a 3D volume. InitializeAsync loads and sorts
 * both series, builds a Fuser, sets the SUV range and windows, builds per-slice scene stacks
 * through MakeFusionRoiScene, fills each planar cell with an image and an ROI dataset, and then
 * renders the volume cell. LayoutInfoList, SceneCollection and RoiSceneStacksList share one index
 * per layout cell, and most methods find a cell's entry by looking up its ActiveScene in
 * SceneCollection. UpdateLayoutTuplesInfo must run before InitializeAsync, and nearly every update
 * depends on the Fuser that InitializeAsync creates. Crosshair drags, wheel and scrollbar
 * scrolling, and the layout toggle keep slices, crosshair lines, window, SUV range, pan and zoom
 * consistent across cells.
 */
using Dicom;
using DRARONIAControlLib.DRARONIAMessageBox.Views;
using FusionSubstrate.Fuser;
using FusionSubstrate.Fuser.RenderActions;
using FusionSubstrate.Fuser.ROITools;
using FusionSubstrate.Models;
using LitJson;
using LocalizationHelper;
using Melvevan.WS.Model;
using MelveVanRenderer;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using ViewerControlLayout.Interactors;
using ViewerControlLayout.ROIModels;
using ViewerControlLayout.Views;

namespace ViewerControlLayout.ViewModels {
    /// <summary>
    /// Relies on the inherited ViewerLayoutMgr, ViewerSceneMgr, Row, Column, ActiveViewerCell and
    /// _dispatcher, none of which are declared in this class.
    /// </summary>
    public class LayoutViewControlFusionViewModel : FusionLayoutViewControlViewModel {
        /// <summary>
        /// Signature of the SUV range notification; it is raised on the dispatcher by
        /// InitializeAsync and by CallbackSuvRangeUpdatedTrigger with the fuser's low and high SUV.
        /// </summary>
        public delegate void DelSuvRangeUpdated(double pLow, double pHigh);
        public event DelSuvRangeUpdated CallbackSuvRangeUpdated;

        #region 模型常量

        /// <summary>
        /// InitializeAsync and MakeFusionRoiScene read these two UIDs, so both must be set before
        /// initialization.
        /// </summary>
        public string SelectedCTSeriesInstanceUID { get; set; }
        public string SelectedPTSeriesInstanceUID { get; set; }

        /// <summary>
        /// Model transform saved for each volume type, so switching back to a type restores the
        /// orientation it had; ChangeVolumeType stores MinIP under the MIP key, so the two share
        /// one entry.
        /// </summary>
        private Dictionary<Volume3DType, Transform3DGroup> _cameraTransform = new Dictionary<Volume3DType, Transform3DGroup>();
        private Volume3DType _volume3DType;
        private readonly VolumeFactoryForFusion _image3DFactory = new VolumeFactoryForFusion();
        /// <summary>
        /// Null until InitializeAsync or ChangeVolumeType assigns it; RefreshVolume and the
        /// windowing paths call Render and ApplyWindowing on it.
        /// </summary>
        private FusionIVolume _image3D;
        public FusionIVolume Image3D => _image3D;
        /// <summary>
        /// Selects which series builds the volume and whether the volume window comes from the SUV
        /// range (PT) or from the anatomical window (MR); InitializeAsync overwrites it from the
        /// layout's volume entry.
        /// </summary>
        private FusionSubstrate.Models.VolumeModality _cell3DModality;
        /// <summary>
        /// The configured layout; ChangeCell reads its row and column counts to restore the grid
        /// after a single cell has been enlarged.
        /// </summary>
        protected FusionLayout CurrentLayout { get; set; } = FusionLayout.LT_1x1;
        #endregion 模型常量

        #region 融合算法变量
        private Fuser _fuser = null;
        /// <summary>
        /// Volume geometry captured right after the Fuser is created; UpdateFusetLdtOffset uses it
        /// to reset axes and to bound manual offsets.
        /// </summary>
        private LDT? _cOriginalLdt = null, _pOriginalLdt = null;
        private EPaletteTypes CurrentPaletteType { get; set; } = EPaletteTypes.EPT_HotIron;
        private bool IsFunctionalColorized { get; set; } = false;
        /// <summary>
        /// Cached so InitializeAsync can push it to a new Fuser and UpdateFuserCellsByFuseRatio can
        /// skip changes that are too small to matter.
        /// </summary>
        private double CurrentFuseRatio { get; set; } = 0.5;
        /// <summary>
        /// Selects which cells PanFuserCell and ScaleFuserCell apply pending pan and zoom deltas
        /// to.
        /// </summary>
        public SynchronizationType SyncType { get; set; } = SynchronizationType.MODE_NONE;


        /// <summary>
        /// One tuple per layout cell, holding the cell index, imaging type and plane in the
        /// row-by-row order of the layout table; position i matches SceneCollection[i] and
        /// RoiSceneStacksList[i].
        /// </summary>
        public List<Tuple<int, FusionSubstrate.Models.ImagingType, DicomPlanes>> LayoutInfoList { get; set; }
        /// <summary>
        /// For each layout cell, one FusionScene per slice of its plane; scrolling swaps the cell
        /// onto the scene for the new slice index, so each slice keeps its own ROI objects.
        /// </summary>
        protected List<FusionScene[]> RoiSceneStacksList { get; set; }
        #endregion 融合算法变量

        #region 控制类变量
        /// <summary>
        /// Set by the hover hit test in Line_MouseMove; a press while it is non-null starts a
        /// crosshair drag.
        /// </summary>
        private Line _lineUnderMouse = null;
        /// <summary>
        /// The interactor that was active in the cell before a line drag; Line_MouseLeftButtonUp
        /// restores it.
        /// </summary>
        private Interactors.FusionInteractor _savedInteractor = null;
        private FusionViewerCell _currentViewerCell = null;
        /// <summary>
        /// True from a press on a line until release; while it is set, Line_MouseMove stops hover
        /// testing and moves the crosshair instead.
        /// </summary>
        private bool _isLineHit = false;
        private Visibility _centerLinesVisibility = Visibility.Visible;
        private CrossStatus _lineStatus;
        /// <summary>
        /// The mouse position of the previous drag step; it is updated after every move, so each
        /// step applies only the increment since the last one.
        /// </summary>
        private Point _mouseDownPosition;
        /// <summary>
        /// Pixel offset accumulated by drags; SetCenterLine(cell) adds it to the fuser's crosshair
        /// in the single-cell view, and ChangeCell zeroes it when a cell is enlarged.
        /// </summary>
        private Vector layoutChangeDelta;
        /// <summary>
        /// Normalized crosshair point in the current cell, taken when a cell is enlarged and
        /// updated by single-cell drags; ChangeCell feeds it back to UpdateFuserCells when the grid
        /// returns.
        /// </summary>
        private Point centerLinesIntersection;
        /// <summary>
        /// The crosshair point, relative to the cell, that a line drag has reached; null between drags.
        /// </summary>
        private Point? _dragIntersection;
        protected DispatcherTimer _VolumeSpinTimer = null;
        /// <summary>
        /// While true, the volume cell ignores window changes and wheel or scrollbar rotation.
        /// </summary>
        protected bool _isSpinChecked = false;
        /// <summary>
        /// Accumulated rotation from wheel and scrollbar turns of the volume; UpdateFuserAnchor
        /// applies its inverse to map a click into voxel space.
        /// </summary>
        public Matrix3F32 RenderRotateProduct { get; set; } = new Matrix3F32();
        /// <summary>
        /// Volume window saved by VolumeSpinStart and written back to the volume scene by
        /// VolumeSpinStop.
        /// </summary>
        double ww = 0;
        double wl = 0;
        #endregion 控制类变量

        /// <summary>
        /// Both constructors build a 1x1 LayoutInfoList, so the list is never null afterwards.
        /// </summary>
        public LayoutViewControlFusionViewModel(IDicomCornerInfoRepository pRepo, FusionSubstrate.Models.VolumeModality p3DModality) : base(DisplayTabType.DTT_3D, pRepo) {
            _cell3DModality = p3DModality;

            UpdateLayoutTuplesInfo(FusionLayout.LT_1x1);
        }

        public LayoutViewControlFusionViewModel(Views.FusionLayoutViewControl pLayoutViewCtl, IDicomCornerInfoRepository pRepo, FusionSubstrate.Models.VolumeModality p3DModality) : base(pLayoutViewCtl, DisplayTabType.DTT_3D, pRepo) {
            _cell3DModality = p3DModality;

            UpdateLayoutTuplesInfo(FusionLayout.LT_1x1);
        }

        /// <summary>
        /// Rebuilds LayoutInfoList and Row and Column from the layout lookup table. For example, a
        /// table holding the rows [(MR,TRA),(PT,TRA)] and [(MR,COR),(PT,COR)] would produce tuples
        /// 0 to 3 in that order, and Row = Column = 2. Scenes and cells are not touched here.
        /// </summary>
        public void UpdateLayoutTuplesInfo(FusionLayout pLayoutType) {
            CurrentLayout = pLayoutType;

            if (LayoutInfoList == null) LayoutInfoList = new List<Tuple<int, ImagingType, DicomPlanes>>();
            // Clear drops the entries of the previous layout before the new ones are added.
            LayoutInfoList.Clear();

            int rowCount, columnCount;
            FusionLayoutLUT.FetchLayoutRank(CurrentLayout, out rowCount, out columnCount);
            Row = rowCount;
            Column = columnCount;

            var layoutLut = FusionLayoutLUT.GetLayoutLut(CurrentLayout);
            int totalCnt = 0;
            foreach (var row in layoutLut) {
                foreach (var cell in row) {
                    // The running count becomes the cell index that later matches the positions in
                    // DisplayedCells and SceneCollection.
                    LayoutInfoList.Add(new Tuple<int, ImagingType, DicomPlanes>(totalCnt++, cell.Item1, cell.Item2));
                }
            }
        }

        /// <summary>
        /// For each layout cell, creates an empty scene for every slice of its plane and seeds the
        /// middle scene with an image object built from one dataset of the matching series; that
        /// middle scene becomes the cell's entry in SceneCollection, so SceneCollection follows
        /// LayoutInfoList. This needs _fuser already built, and it replaces any previous stacks and
        /// scene collection.
        /// </summary>
        private void MakeFusionRoiScene(string pAnatomicalSeriesInstanceUID, string pFunctionalSeriesInstanceUID) {
            var ctMrDicoms = ViewerSceneMgr.GetSeriesDicoms(pAnatomicalSeriesInstanceUID).ToList();
            var ptDicoms = ViewerSceneMgr.GetSeriesDicoms(pFunctionalSeriesInstanceUID).ToList();
            RoiSceneStacksList = new List<FusionScene[]>();
            ViewerSceneMgr.SceneCollection = new List<FusionScene>();

            // Each layout cell uses the next dataset of its series, so ElementAt throws if a
            // series has fewer datasets than the layout has cells drawing on it.
            int ctMrIndex = 0, ptIndex = 0;
            #region 体数据的创建
            //生成所有FusionScene
            foreach (var layout in LayoutInfoList) {
                var planeSlices = _fuser.GetPlaneTotalSlices(layout.Item3);
                var tmpList = new FusionScene[planeSlices];

                for (int i = 0; i < tmpList.Length; i++) {
                    tmpList[i] = new FusionScene(GetSceneViewport());
                }
                RoiSceneStacksList.Add(tmpList);

                // Entries typed MR take the anatomical series; every other type takes the
                // functional series.
                var dicomItem = layout.Item2 == ImagingType.MR ? ctMrDicoms.ElementAt(ctMrIndex++) : ptDicoms.ElementAt(ptIndex++);
                // The clone keeps the rescale override below out of the series' own dataset.
                DicomDataset dcmDs = dicomItem.Dataset.Clone();
                // The fuser's PT ROI values are stored in gpFirstSliceInfo's rescale, not in that of
                // the file taken here (PT slices often have a slope each).
                if (layout.Item2 != ImagingType.MR) {
                    dcmDs.AddOrUpdate(DicomTag.RescaleSlope, _fuser.gpFirstSliceInfo.RescaleSlope);
                    dcmDs.AddOrUpdate(DicomTag.RescaleIntercept, _fuser.gpFirstSliceInfo.RescaleIntercept);
                }
                // The middle index is (n - 1) / 2 in integer arithmetic: 5 slices gives 2, and 4
                // slices gives 1.
                var tmpScene = tmpList[(tmpList.Length - 1) / 2];
                tmpScene.CreateSceneObj<FusionSceneImg>(dcmDs);
                ViewerSceneMgr.SceneCollection.Add(tmpScene);
            }
            #endregion 体数据的创建
        }

        /// <summary>
        /// Used after the volume geometry changes, when slice counts may change too. For each
        /// displayed cell it rebuilds the stack with fresh empty scenes, moves the existing image
        /// object into the scene at the fuser's current index, and swaps that scene into
        /// SceneCollection. ROI objects held by the old per-slice scenes are not carried into the
        /// new stack.
        /// </summary>
        private void UpdateRoiSceneStacks() {
            foreach (var layout in LayoutInfoList) {
                // Layout entries with no displayed cell, such as the hidden cells while one cell
                // is enlarged, keep their old stacks.
                var tmpCell = ViewerLayoutMgr.DisplayedCells.ElementAtOrDefault(layout.Item1);
                if (tmpCell != null) {
                    // The image is popped before detaching so it can be re-parented to the new
                    // scene.
                    var sceneImg = tmpCell.ActiveScene.PopFrontSceneImg();
                    tmpCell.Detach(tmpCell.ActiveScene);

                    var planeSlices = _fuser.GetPlaneTotalSlices(layout.Item3);
                    RoiSceneStacksList[layout.Item1] = new FusionScene[planeSlices];
                    for (int i = 0; i < planeSlices; i++) {
                        RoiSceneStacksList[layout.Item1][i] = new FusionScene(GetSceneViewport());
                    }

                    var newIndex = _fuser.GetCurrentPlaneIndex(layout.Item3);
                    sceneImg.Parent = RoiSceneStacksList[layout.Item1][newIndex];
                    RoiSceneStacksList[layout.Item1][newIndex].PushFrontSceneImg(sceneImg);

                    ViewerSceneMgr.ReplaceFusionScene(layout.Item1, RoiSceneStacksList[layout.Item1][newIndex], RoiSceneStacksList.Count);
                    tmpCell.Attach(ViewerSceneMgr.SceneCollection[layout.Item1]);
                }
            }
        }
        /// <summary>
        /// Switches the rendered volume type while preserving orientation per type. The current
        /// model transform is stored under the old type, the factory produces the new volume, and
        /// the new type's saved transform, or a fresh empty group, is applied to every model and to
        /// the 3D interactor. A message box is shown and nothing changes when no volume cell is
        /// displayed.
        /// </summary>
        public void ChangeVolumeType(Volume3DType oldVT, Volume3DType newVT) {
            FusionViewerCell volumeCell = ViewerLayoutMgr.Get3DPlaneViewerCell(DicomPlanes.PLANE_VOL);
            if (volumeCell == null) {
                var custMsgBox = new CustomMessageBox();
                custMsgBox.ShowMessageBox(Application.Current.MainWindow, TranslationManager.Instance.TranslationProvider.Translate("NullCell3DKey").ToString(), TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            var viewPort = volumeCell.GetViewer().GetViewPort3D();
            //MIP和MIP(Transparent)是共用的一套数据，无需区分
            var visual3DModel = (((viewPort.Children.First() as ModelVisual3D).Content) as Model3DGroup).Children;

            _volume3DType = newVT;
            // The volume is swapped before the transforms, and RefreshVolume at the end renders it
            // with the restored orientation.
            _image3D = _image3DFactory.Change3DType(_volume3DType);

            //记录转变至当前volume3D之前的模型transform
            if (oldVT == Volume3DType.MinIP)
                oldVT = Volume3DType.MIP;
            if (newVT == Volume3DType.MinIP)
                newVT = Volume3DType.MIP;

            // A transform that is not a group is appended to the stored group, so repeated calls
            // keep adding children; a group replaces the stored entry. With several models, the
            // last one processed decides what is kept.
            foreach (var item in visual3DModel) {
                var transformGroup = item.Transform as Transform3DGroup;
                if (transformGroup == null) {
                    if (_cameraTransform.Keys.Contains(oldVT)) {
                        _cameraTransform[oldVT].Children.Add(item.Transform);
                    } else {
                        _cameraTransform.Add(oldVT, new Transform3DGroup());
                        _cameraTransform[oldVT].Children.Add(item.Transform);
                    }
                } else {
                    if (_cameraTransform.Keys.Contains(oldVT)) {
                        _cameraTransform[oldVT] = item.Transform as Transform3DGroup;
                    } else {
                        _cameraTransform.Add(oldVT, item.Transform as Transform3DGroup);
                    }
                }
            }

            if (volumeCell != null) {
                // A single group instance is shared by every model and the 3D interactor, so
                // rotating through the interactor moves all models together.
                if (_cameraTransform.Keys.Contains(newVT)) {
                    foreach (var item in visual3DModel) {
                        item.Transform = _cameraTransform[newVT];
                        (volumeCell.ViewerInteractors.interactorDic[FusionInteractorMgr.InteractorType.IT_3D] as Fusion3DInteractor).transformGroup = _cameraTransform[newVT];
                    }
                } else {
                    // A type shown for the first time starts with an empty group, that is, with no
                    // rotation.
                    var group = new Transform3DGroup();
                    foreach (var item in visual3DModel) {
                        item.Transform = group;
                        (volumeCell.ViewerInteractors.interactorDic[FusionInteractorMgr.InteractorType.IT_3D] as Fusion3DInteractor).transformGroup = group;
                    }
                }
            }

            RefreshVolume();
        }

        public void SetSynchronizationType(SynchronizationType pType) {
            SyncType = pType;
        }

        public void TurnLightOn(bool on) {
            // Only sets the factory's lighting flag; nothing is re-rendered here.
            _image3DFactory.EnableLighting(on);
        }
        /// <summary>
        /// Does nothing unless both series have at least MinImageCountToShow3D images. It then
        /// builds the Fuser off the UI thread, sets the SUV range, palette, fuse ratio and windows,
        /// builds the scenes, loads the centre slice of each planar cell, and sets up and renders
        /// the volume. Work that touches controls is marshalled through dispatcher.Invoke. The SUV
        /// preset and the window preset passed in apply only to this initialization.
        /// </summary>
        public async Task InitializeAsync(IVrtLUT vrtLut, Dispatcher dispatcher, Volume3DType pSelectedVolume3DType, bool pIsSpinChecked, PresetSUVType pSelectedRangeType, WWWLModel pSelectedWWWL) {
            var ctDicoms = (ViewerSceneMgr.GetSeriesDicoms(SelectedCTSeriesInstanceUID)).Select(item => item.Dataset).ToList();
            if (ctDicoms.Count >= BaseSettings.MinImageCountToShow3D) //图像帧数小于设定阈值，那么此cine暂时不响应3D变换
            {
                var ptDicoms = (ViewerSceneMgr.GetSeriesDicoms(SelectedPTSeriesInstanceUID)).Select(item => item.Dataset).ToList();
                if (ptDicoms.Count >= BaseSettings.MinImageCountToShow3D) //图像帧数小于设定阈值，那么此cine暂时不响应3D变换
                {
                    // The volume modality comes from the layout's volume entry: MR when that entry
                    // is typed MR, PT otherwise; without a volume entry, the constructor's value
                    // stays.
                    var volumeCellInfo = LayoutInfoList.FirstOrDefault(x => x.Item3 == DicomPlanes.PLANE_VOL);
                    if (volumeCellInfo != null) {
                        _cell3DModality = volumeCellInfo.Item2 == ImagingType.MR ? FusionSubstrate.Models.VolumeModality.MR : FusionSubstrate.Models.VolumeModality.PT;
                    }

                    string volumeSeriesUID = _cell3DModality == VolumeModality.PT ? SelectedPTSeriesInstanceUID : SelectedCTSeriesInstanceUID;
                    // The volume is built from the unsorted datasets of the chosen series.
                    var ctPtVol = new Volume(ViewerSceneMgr.GetSeriesDicoms(volumeSeriesUID).Select(item => item.Dataset).ToList());
                    List<DicomDataset> ctList, ptList;
                    // Sorts both series by SliceLocation parsed with the current culture; if any
                    // value is missing or not numeric, both lists keep their original order.
                    try {
                        ctList = ctDicoms.OrderBy(x => double.Parse(new DicomFuserInfo(x).SliceLocation)).ToList();
                        ptList = ptDicoms.OrderBy(x => double.Parse(new DicomFuserInfo(x).SliceLocation)).ToList();
                    } catch (Exception) {
                        ctList = ctDicoms; ptList = ptDicoms;
                    }

                    // _fuser is assigned here, so every method that depends on it does nothing
                    // useful, or fails, before this point.
                    _fuser = await Fuser.CreateFuserAsync(ctList, ptList);
                    // The original geometries are captured before any manual offset, to serve as
                    // the reference in UpdateFusetLdtOffset.
                    _cOriginalLdt = _fuser.GetVoxelLdt(ImagingType.MR, EPlaneType.PLANE_VOL);
                    _pOriginalLdt = _fuser.GetVoxelLdt(ImagingType.PT, EPlaneType.PLANE_VOL);

                    double mLow = 0, mHigh = 0;
                    // The preset range is resolved against the body part of the first functional
                    // slice, then pushed to the Fuser and announced to listeners on the UI thread.
                    PETSUVRangeLUT.GetFinalRange(pSelectedRangeType, _fuser.gpFirstSliceInfo.BodyPartExamined, ref mLow, ref mHigh);
                    _fuser.SetSuvRange(mLow, mHigh);

                    dispatcher.Invoke(() => {
                        CallbackSuvRangeUpdated?.Invoke(mLow, mHigh);
                    });

                    _fuser.SetPaletteTypeOfPT(CurrentPaletteType);
                    _fuser.SetFuseRatio(CurrentFuseRatio);

                    // Starting values passed by reference: the anatomical pair is used only when a
                    // valid window preset is supplied or the fuser leaves them unchanged, and the
                    // functional pair is recalculated from the SUV range below.
                    double cWinWidth = 1200, cWinLevel = 500;
                    double pWinWidth = 65535, pWinLevel = 32767;
                    // A null preset or one whose strings parse to NaN falls back to the fuser's
                    // current anatomical window; any other non-numeric string makes double.Parse
                    // throw.
                    if (pSelectedWWWL == null || double.IsNaN(double.Parse(pSelectedWWWL.WW)) || double.IsNaN(double.Parse(pSelectedWWWL.WL)))
                        _fuser.GetCurrentWWWLofCT(ref cWinLevel, ref cWinWidth);
                    else {
                        cWinLevel = double.Parse(pSelectedWWWL.WL);
                        cWinWidth = double.Parse(pSelectedWWWL.WW);
                    }
                    _fuser.SetWWWLOfCT(cWinLevel, cWinWidth);
                    // Converts the SUV range into a window in stored pixel units, for PT cells and
                    // for a PT volume.
                    FuseStatics.CalculatePETWindowingPixel(_fuser.gpFirstSliceInfo, mLow, mHigh, ref pWinWidth, ref pWinLevel);

                    dispatcher.Invoke(() => {
                        // The scenes are built on the UI thread; every displayed cell i is then
                        // detached from SceneCollection[i], and it is attached again below once
                        // images and ROI data are set.
                        MakeFusionRoiScene(SelectedCTSeriesInstanceUID, SelectedPTSeriesInstanceUID);

                        for (int i = 0; i < ViewerLayoutMgr.DisplayedCells.Count; i++) {
                            ViewerLayoutMgr.DisplayedCells[i].Detach(ViewerSceneMgr.SceneCollection[i]);
                        }
                    });

                    // Planar cells only: PT cells take the functional window, all other types the
                    // anatomical one.
                    foreach (var info in LayoutInfoList) {
                        if (info.Item3 == DicomPlanes.PLANE_VOL) continue;
                        if (info.Item2 != ImagingType.PT) {
                            ViewerSceneMgr.SceneCollection[info.Item1].WindowWidth = cWinWidth;
                            ViewerSceneMgr.SceneCollection[info.Item1].WindowLevel = cWinLevel;
                        } else {
                            ViewerSceneMgr.SceneCollection[info.Item1].WindowWidth = pWinWidth;
                            ViewerSceneMgr.SceneCollection[info.Item1].WindowLevel = pWinLevel;
                        }
                        var planeImage = _fuser.GetPlaneImageSource(info.Item3, info.Item2, _fuser.GetPlaneCenterIndex(info.Item3), ERefreshType.ALL);

                        //Roi Dataset
                        int width = 0, height = 0; double spacing = 0;
                        // ROI pixel data for the same centre slice, with its size and spacing
                        // returned by reference.
                        var pixelBytes = _fuser.GetRoiPixelBytesByPlaneIndex(info.Item3, info.Item2, _fuser.GetPlaneCenterIndex(info.Item3), ref width, ref height, ref spacing);

                        // This return leaves the whole method, so the remaining cells and the
                        // volume setup are skipped if any plane yields no image or ROI data.
                        if (planeImage == null || pixelBytes == null) return;

                        dispatcher.Invoke(() => {
                            Vector pLeftTop = new Vector(), pScale = new Vector();
                            _fuser.GetRoiLeftTopOffsetScaleLdt(info.Item3, info.Item2, ref pLeftTop, ref pScale);
                            // The last flag is 1 for MR cells and 0 for the others; the offset and
                            // scale place the ROI grid within the displayed image.
                            SceneExtension.UpdateFusionROIDataset(ViewerSceneMgr.SceneCollection[info.Item1], pixelBytes, (ushort)width, (ushort)height, spacing, (ushort)(info.Item2 == ImagingType.MR ? 1 : 0), pLeftTop, pScale);
                        });
                        dispatcher.Invoke(() => {
                            ViewerSceneMgr.SceneCollection[info.Item1].DisplayImageSource(planeImage);
                        });
                    }

                    bool mIsVolumePlaneDisplaying = LayoutInfoList.Any(x => x.Item3 == DicomPlanes.PLANE_VOL);

                    _volume3DType = pSelectedVolume3DType;
                    _isSpinChecked = pIsSpinChecked;
                    // The volume is created at 512 x 512 with the functional window;
                    // ApplyWindowing below replaces that window with the value for its modality
                    // before the first render.
                    _image3DFactory.Initialize(ctPtVol, 512, 512, (float)pWinLevel, (float)pWinWidth, vrtLut, _cell3DModality);
                    _image3D = _image3DFactory.Change3DType(_volume3DType);

                    dispatcher.Invoke(() => {
                        for (int i = 0; i < ViewerLayoutMgr.DisplayedCells.Count; i++) {
                            // Re-pairs every cell with the scene at the same index and refreshes
                            // its corner text, window values, slice number and crosshair lines.
                            ViewerLayoutMgr.DisplayedCells[i].Attach(ViewerSceneMgr.SceneCollection[i]);
                            var pViewer = ViewerLayoutMgr.DisplayedCells[i].GetViewer();
                            ChangeCurrentDisplayedInfo(ViewerSceneMgr.SceneCollection[i], pViewer);
                            pViewer.ResetDicomInfoStyle(ViewerLayoutMgr.DisplayedCells[i].PlanTypeIns);

                            var dcmInfoView = pViewer.GetDicomInfoView();
                            var vm = dcmInfoView.DataContext as FusionDicomInformationViewModel;
                            vm.TextWWValue = (int)ViewerSceneMgr.SceneCollection[i].WindowWidth;
                            vm.TextWLValue = (int)ViewerSceneMgr.SceneCollection[i].WindowLevel;

                            ShowSliceNumber(ViewerLayoutMgr.DisplayedCells[i]);

                            ResetCenterLines(ViewerLayoutMgr.DisplayedCells[i]);
                        }
                        // The first cell becomes active, which the windowing and SUV methods rely
                        // on.
                        ActiveViewerCell = ViewerLayoutMgr.DisplayedCells.FirstOrDefault();

                        if (mIsVolumePlaneDisplaying) {
                            foreach (var cell in ViewerLayoutMgr.DisplayedCells) {
                                if (cell.PlanTypeIns == DicomPlanes.PLANE_VOL) {
                                    // The volume uses the anatomical window, or the window
                                    // recalculated from the SUV range when its modality is PT.
                                    var volumeWinLevel = cWinLevel;
                                    var volumeWinWidth = cWinWidth;
                                    if (_cell3DModality == VolumeModality.PT) {
                                        FuseStatics.CalculatePETWindowingPixel(_fuser.gpFirstSliceInfo, mLow, mHigh, ref volumeWinWidth, ref volumeWinLevel);
                                    }
                                    _image3D.ApplyWindowing(volumeWinWidth, volumeWinLevel);
                                    cell.ActiveScene.WindowWidth = volumeWinWidth;
                                    cell.ActiveScene.WindowLevel = volumeWinLevel;
                                    _image3D.Render(cell);
                                    cell.GetViewer()?.UpdateWWWL(volumeWinWidth, volumeWinLevel);
                                    // The slider drives the isosurface value, but only while the
                                    // volume is a FusionSsdVolume.
                                    cell.GetViewer().GetSlider().ValueChanged -= SsdSlider_ValueChanged;
                                    cell.GetViewer().GetSlider().ValueChanged += SsdSlider_ValueChanged;
                                }
                            }

                            // Spin mode uses the 3D interactor, and otherwise the default one;
                            // frames are pre-rendered only when spinning a MIP.
                            ChangeInteractor(_isSpinChecked ? FusionInteractorMgr.InteractorType.IT_3D : FusionInteractorMgr.InteractorType.IT_DEFAULT);
                            if (_isSpinChecked && _volume3DType == Volume3DType.MIP) {
                                VolumeSpinStart();
                            }

                            RenderRotateProduct = new Matrix3F32();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Applies new lookup values to the volume and renders the volume cell again.
        /// </summary>
        public void UpdateVolumeLut(float[] tp, float[] lp) {
            _image3DFactory.SetLUT(tp, lp);
            RefreshVolume();
        }

        /// <summary>
        /// Renders the volume cell if it exists and has a scene; any exception, including a missing
        /// _image3D, is logged and shown instead of being thrown.
        /// </summary>
        public void RefreshVolume() {
            try {
                var volumeCell = ViewerLayoutMgr.Get3DPlaneViewerCell(DicomPlanes.PLANE_VOL);
                if (volumeCell != null && volumeCell.ActiveScene != null) {
                    _image3D.Render(volumeCell);
                }
            } catch (Exception ex) {
                LogManager.GetLogger("Fusion").Error(ex.ToString());
                var custMsgBox = new CustomMessageBox();
                custMsgBox.ShowMessageBox(Application.Current.MainWindow, "刷新失败！", TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only a VRT volume has a mask to restore; with any other volume type the cast yields null
        /// and nothing happens.
        /// </summary>
        public void Restore() {
            try {
                (_image3D as FusionVrtVolume)?.RestoreMask(ViewerLayoutMgr.DisplayedCells.FirstOrDefault(s => s.PlanTypeIns == DicomPlanes.PLANE_VOL));
            } catch (Exception ex) {
                LogManager.GetLogger("Fusion").Error(ex.ToString());
                var custMsgBox = new CustomMessageBox();
                custMsgBox.ShowMessageBox(Application.Current.MainWindow, "恢复失败！", TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        public void SetResolution(Resolution rl) {
            // No re-render happens here; the new resolution shows on the next render.
            _image3D?.SetResolution(rl);
        }
        public System.Collections.Generic.List<Vector> GetMipHistogram() {
            return _image3DFactory.GetMipHistogram();
        }

        /// <summary>
        /// Stores the visibility and reapplies it through ResetCenterLines; lines whose plane has
        /// no cell in the layout stay collapsed either way.
        /// </summary>
        public void HideCenterLines(bool pIsHide) {
            _centerLinesVisibility = pIsHide ? Visibility.Collapsed : Visibility.Visible;
            foreach (var cell in (ViewerLayoutMgr.DisplayedCells)) {
                ResetCenterLines(cell);
            }
        }

        /// <summary>
        /// Only planar cells have crosshair lines; the volume cell is skipped.
        /// </summary>
        public void ResetCenterLines(FusionViewerCell cell) {
            if (cell.PlanTypeIns != DicomPlanes.PLANE_VOL) {
                var newMprLines = GetPositionLinesInPlane(cell.PlanTypeIns);
                SetCenterLine(cell, newMprLines);
            }
        }

        /// <summary>
        /// Computes the plane's two crosshair lines in normalized cell coordinates, fitting the
        /// image's aspect ratio into a unit square centred with margins. With a ratio of 2, h =
        /// 0.5, w = 1 and the margins are 0 and 0.25; a relative position of 0.4 for the first
        /// orthogonal plane gives a horizontal line at y = 0.25 + 0.5 * 0.4 = 0.45. The first line
        /// is horizontal and maps to mOrthoPlanes[0]; the second is vertical. Any plane other than
        /// TRA, SAG or COR leaves mOrthoPlanes null, and the indexing below then throws.
        /// </summary>
        private MprLine[] GetPositionLinesInPlane(DicomPlanes pDicomPlanes) {
            MprLine[] anMprLines = null;
            DicomPlanes[] mOrthoPlanes = null;
            double mWHR = 1.0;
            switch (pDicomPlanes) {
                case DicomPlanes.PLANE_TRA:
                    mOrthoPlanes = new DicomPlanes[] { DicomPlanes.PLANE_SAG, DicomPlanes.PLANE_COR };
                    mWHR = _fuser.GetWidthToHeightRatioInPlane(FuserPlanes.PLANE_TRA);
                    break;
                case DicomPlanes.PLANE_SAG:
                    mOrthoPlanes = new DicomPlanes[] { DicomPlanes.PLANE_TRA, DicomPlanes.PLANE_COR };
                    mWHR = _fuser.GetWidthToHeightRatioInPlane(FuserPlanes.PLANE_SAG);
                    break;
                case DicomPlanes.PLANE_COR:
                    mOrthoPlanes = new DicomPlanes[] { DicomPlanes.PLANE_TRA, DicomPlanes.PLANE_SAG };
                    mWHR = _fuser.GetWidthToHeightRatioInPlane(FuserPlanes.PLANE_COR);
                    break;
            }

            var rpInLine = new double[] { _fuser.GetRelativePositionInPlane(mOrthoPlanes[0]), _fuser.GetRelativePositionInPlane(mOrthoPlanes[1]) };
            // A ratio below 1 gives h = 1 and w = ratio, so the image is narrower than the square;
            // for 0.5, xOffset becomes 0.25.
            var h = mWHR >= 1 ? 1 / mWHR : 1;
            var w = h * mWHR;
            var xOffset = (1 - w) / 2;
            var yOffset = (1 - h) / 2;
            anMprLines = new MprLine[] { new MprLine(mOrthoPlanes[0], 0 + xOffset, yOffset + h * rpInLine[0], 1 - xOffset, yOffset + h * rpInLine[0]),
                                                    new MprLine(mOrthoPlanes[1], xOffset + w * rpInLine[1], 0 + yOffset, xOffset + w * rpInLine[1], 1 - yOffset) };

            return anMprLines;
        }

        /// <summary>
        /// Converts normalized line ends to pixels using the scene image's rectangle, so lines
        /// follow the image's current position and size; the viewer must provide at least two
        /// center lines.
        /// </summary>
        private void SetCenterLine(FusionViewerCell acell, MprLine[] newLine) {
            var fusionSceneImg = acell.ActiveScene.GetSceneImage();
            var imgViewer = acell.GetViewer();
            List<Line> centerLines = imgViewer.GetCenterLines();

            for (int i = 0; i < 2; i++) {
                // A line is collapsed when no cell in the layout shows its plane, and otherwise
                // follows the global show or hide setting.
                centerLines[i].Visibility = LayoutInfoList.All(x => !(x.Item3 == newLine[i].MappingPlane)) ? Visibility.Collapsed : _centerLinesVisibility;
                centerLines[i].X1 = newLine[i].Point1.X * fusionSceneImg.Width + fusionSceneImg.X;
                centerLines[i].Y1 = newLine[i].Point1.Y * fusionSceneImg.Height + fusionSceneImg.Y;
                centerLines[i].X2 = newLine[i].Point2.X * fusionSceneImg.Width + fusionSceneImg.X;
                centerLines[i].Y2 = newLine[i].Point2.Y * fusionSceneImg.Height + fusionSceneImg.Y;
            }
        }

        /// <summary>
        /// Used in the single-cell view: adds the accumulated drag offset, scaled to image units,
        /// to the fuser's crosshair point and moves only the horizontal line's Y and the vertical
        /// line's X. For example, point (0.5, 0.5), offset (20, -10) and a 400 x 200 image give
        /// (0.55, 0.45). The result is also stored in centerLinesIntersection.
        /// </summary>
        private void SetCenterLine(FusionViewerCell acell) {
            var fusionSceneImg = acell.ActiveScene.GetSceneImage();
            var oldLines = GetPositionLinesInPlane(acell.PlanTypeIns);
            var oldIntersection = MprLine.GetIntersection(oldLines[0], oldLines[1]);
            var newIntersection = oldIntersection + new Vector(layoutChangeDelta.X / fusionSceneImg.Width, layoutChangeDelta.Y / fusionSceneImg.Height);
            centerLinesIntersection = newIntersection;
            var imgViewer = acell.GetViewer();
            List<Line> centerLines = imgViewer.GetCenterLines();

            #region 由于控件的原因，Transparent控件的Top和Left可以从DrawingArea获取，但测量长度要消除控件边界的干扰
            centerLines[0].Y1 = newIntersection.Y * fusionSceneImg.Height + fusionSceneImg.Y;
            centerLines[0].Y2 = newIntersection.Y * fusionSceneImg.Height + fusionSceneImg.Y;
            centerLines[1].X1 = newIntersection.X * fusionSceneImg.Width + fusionSceneImg.X;
            centerLines[1].X2 = newIntersection.X * fusionSceneImg.Width + fusionSceneImg.X;
            #endregion
        }
        private void SsdSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            // The slider value is the isosurface threshold, so it is ignored for other volume
            // types.
            if (!(_image3D is FusionSsdVolume))
                return;

            var ssdVol = _image3D as FusionSsdVolume;
            ssdVol.SetIsosurfaceValue((int)e.NewValue);
            RefreshVolume();
        }
        /// <summary>
        /// Rebuilds the grid for a new row and column count. Scene translations are scaled by the
        /// old-to-new ratio (2x2 to 1x1 gives 2), viewports are resized, all old controls are
        /// removed, and new controls and cells are created with the current tool. No scene is
        /// attached to the new cells here; callers attach them.
        /// </summary>
        public override void ChangeLayout(int row, int col, int displayedSceneIndex) {
            var newCellSize = LayoutView.GetCellSize(row, col);
            double rowScale = (double)Row / (double)row;
            double colScale = (double)Column / (double)col;
            ViewerSceneMgr.UpdateSceneTranslation(rowScale, colScale);
            ViewerSceneMgr.UpdateSceneViewport(newCellSize);

            // The previous size is kept in the inherited _lastRow and _lastColumn before Row and
            // Column change.
            _lastRow = Row;
            _lastColumn = Column;
            Row = row;
            Column = col;

            foreach (var cell in ViewerLayoutMgr.DisplayedCells) {
                // Clearing each host removes the old controls, so their event handlers no longer
                // fire.
                cell.Host.Children.Clear();
            }
            ViewerLayoutMgr.DisplayedCells.Clear();
            (LayoutView as FusionLayoutViewControl).ResetLayout(Row, Column);
            for (int i = 0; i < Row * Column; i++) {
                FusionViewerControl cell = new FusionViewerControl(newCellSize);
                LayoutView.AddView(cell);

                var cellModel = ViewerLayoutMgr.CreateCell(cell);
                cellModel.ViewerInteractors.ResetInteractorDicForFusion();
                cellModel.ViewerInteractors.SetCurrentInteractor(CurrentInteractorType, cellModel.Host);

                // A left double-click with the default tool enlarges the clicked cell or restores
                // the grid; the cell is looked up by its viewer at click time.
                cell.MouseDoubleClick += (sender, e) => {
                    if (e.LeftButton == MouseButtonState.Pressed) {
                        var clickedCell = ViewerLayoutMgr.DisplayedCells.FirstOrDefault(c => c.GetViewer() == sender);
                        if (CurrentInteractorType == FusionInteractorMgr.InteractorType.IT_DEFAULT) {
                            ChangeCell(clickedCell);
                        }
                    }
                };
            }

            // Plane types and line events are assigned here for any grid but 1x1, and for a layout
            // of a single cell. Enlarging one cell of a grid to 1x1 leaves that to ChangeCell.
            if (row * col > 1 || LayoutInfoList.Count == 1) {
                for (int i = 0; i < ViewerLayoutMgr.DisplayedCells.Count; i++) {
                    // First throws if there are more cells than layout entries; each cell takes
                    // the plane of the entry with the same index.
                    ViewerLayoutMgr.DisplayedCells[i].SetPlaneType(LayoutInfoList.First(t => t.Item1 == i).Item3);
                }

                // The new controls are fresh, so wiring them here does not stack handlers on the
                // same control.
                SetLineEventsOnCells();
            }
        }
        /// <summary>
        /// Switches between the grid and a single enlarged cell, deciding by Row alone, so a layout
        /// with one row always takes the restore branch. Both branches keep the volume orientation,
        /// reapply the SUV range, window, pending pan and zoom, and crosshairs, and end with the
        /// default tool. The enlarged cell keeps its own scene, so its slice and ROIs survive.
        /// </summary>
        public void ChangeCell(FusionViewerCell aCell) {
            Transform3DGroup volumeTransform = null;
            // The volume's model transform is read before the controls are rebuilt; if there are
            // several models, the last model's group is kept.
            var volumeCell = ViewerLayoutMgr.DisplayedCells.FirstOrDefault(c => c.PlanTypeIns == DicomPlanes.PLANE_VOL);
            if (volumeCell != null) {
                var viewport = volumeCell.GetViewer().GetViewPort3D();
                var model3DCollection = (((viewport.Children.First() as ModelVisual3D).Content) as Model3DGroup).Children;
                foreach (var model3D in model3DCollection) {
                    volumeTransform = model3D.Transform as Transform3DGroup;
                }
            }

            if (Row > 1) {
                // Zeroing the drag offset makes the single-cell crosshair start at the fuser's
                // position.
                layoutChangeDelta = new Vector(0, 0);

                if (aCell.PlanTypeIns != DicomPlanes.PLANE_VOL) {
                    var planesInfo = GetPositionLinesInPlane(aCell.PlanTypeIns);
                    // The crosshair point is captured before the layout changes, so it can be
                    // handed back when the grid returns.
                    centerLinesIntersection = MprLine.GetIntersection(planesInfo[0], planesInfo[1]);
                }

                // Going to 1x1 from a multi-cell layout skips plane assignment and event wiring in
                // ChangeLayout, so both are done here for the single cell.
                ChangeLayout(1, 1, 0);

                ViewerLayoutMgr.DisplayedCells[0].SetPlaneType(aCell.PlanTypeIns);
                // Attaches the clicked cell's existing scene, keeping its slice, ROIs, zoom and
                // pan.
                ViewerLayoutMgr.DisplayedCells[0].Attach(aCell.ActiveScene);
                if (ViewerLayoutMgr.DisplayedCells[0].PlanTypeIns != DicomPlanes.PLANE_VOL) {
                    var drawArea = ViewerLayoutMgr.DisplayedCells[0].GetViewer().DrawingArea;
                    drawArea.MouseLeftButtonDown += ViewControl_MouseLeftButtonDown;
                    drawArea.MouseLeftButtonUp += Line_MouseLeftButtonUp;
                    drawArea.MouseMove += Line_MouseMove;
                    ViewerLayoutMgr.DisplayedCells[0].ViewerControl.OnFusionViewRatioUpdated += UpdateFuserViewByScrollRatio;
                } else {
                    ViewerLayoutMgr.DisplayedCells[0].ViewerControl.OnFusionViewDeltaRatioUpdated += UpdateVolumeViewByScrollDeltaRatio;
                    ViewerLayoutMgr.DisplayedCells[0].GetViewer().GetSlider().ValueChanged += SsdSlider_ValueChanged;
                    ViewerLayoutMgr.DisplayedCells[0].GetViewer().DrawingArea.MouseLeftButtonUp += VolumeCell_MouseLeftButtonUp;
                }
            } else {
                FusionLayoutLUT.FetchLayoutRank(CurrentLayout, out int tmpRow, out int tmpCol);
                // ChangeLayout assigns planes and events for the grid; each cell then gets the
                // scene at its own index.
                ChangeLayout(tmpRow, tmpCol, 0);
                for (int i = 0; i < ViewerLayoutMgr.DisplayedCells.Count; i++) {
                    ViewerLayoutMgr.DisplayedCells[i].Attach(ViewerSceneMgr.SceneCollection[i]);
                }
            }

            if (ActiveViewerCell == null) {
                ActiveViewerCell = ViewerLayoutMgr.DisplayedCells.FirstOrDefault();
            }
            foreach (var viewerCell in ViewerLayoutMgr.DisplayedCells) {
                // The new controls start blank, so corner text, style, window and slice number are
                // filled from each scene.
                ChangeCurrentDisplayedInfo(viewerCell.ActiveScene, viewerCell.GetViewer());
                viewerCell.GetViewer().ResetDicomInfoStyle(viewerCell.PlanTypeIns);
                // The new controls start blank: window and slice as InitializeAsync sets them.
                viewerCell.GetViewer().UpdateWWWL(viewerCell.ActiveScene.WindowWidth, viewerCell.ActiveScene.WindowLevel);
                ShowSliceNumber(viewerCell);
            }


            double mLow = 0, mHigh = 0;
            // With no Fuser the range stays 0..0, and UpdateFuserCellsBySuvRange then returns at
            // once.
            _fuser?.GetCurrentSuvRange(ref mLow, ref mHigh);
            UpdateFuserCellsBySuvRange(mLow, mHigh);

            double winWidth = 1200, winLevel = 500;
            // This expects the active cell's scene to be in SceneCollection; IndexOf returns -1
            // otherwise, and the list index throws.
            int sceneCollectionIndexOfActiveViewerCell = ViewerSceneMgr.SceneCollection.IndexOf(ActiveViewerCell.ActiveScene);
            if (ActiveViewerCell.PlanTypeIns != DicomPlanes.PLANE_VOL) {
                // Planar cells take the fuser's current window for their type; the volume cell
                // takes the values shown in its corner.
                if (LayoutInfoList[sceneCollectionIndexOfActiveViewerCell].Item2 == ImagingType.PT) {
                    _fuser.GetCurrentWWWLofPT(ref winLevel, ref winWidth);
                } else {
                    _fuser.GetCurrentWWWLofCT(ref winLevel, ref winWidth);
                }
            } else {
                var vm = ActiveViewerCell.GetViewer().GetDicomInfoView().DataContext as FusionDicomInformationViewModel;
                winLevel = vm.TextWLValue;
                winWidth = vm.TextWWValue;
            }
            UpdateFuserCellsByWWWL(winLevel, winWidth);

            // Applies and then clears each scene's pending pan and zoom.
            PanFuserCell();
            ScaleFuserCell();

            // Row now holds the new layout's row count, so this runs after returning to a grid of
            // more than one row and moves the other cells to the crosshair point kept from the
            // single-cell view.
            if (Row > 1) {
                if (ActiveViewerCell.PlanTypeIns != DicomPlanes.PLANE_VOL) {
                    UpdateFuserCells(ActiveViewerCell, centerLinesIntersection);
                }
            }

            //interactor重新对ROI进行变换
            Task.Run(() => {
                _dispatcher.Invoke(() => {
                    foreach (var cell in (ViewerLayoutMgr.DisplayedCells)) {
                        if (cell.PlanTypeIns == DicomPlanes.PLANE_VOL) {
                            if (volumeTransform != null) {
                                var viewport = cell.GetViewer().GetViewPort3D();
                                var model3DCollection = (((viewport.Children.First() as ModelVisual3D).Content) as Model3DGroup).Children;
                                foreach (var model3D in model3DCollection) {
                                    // Every model and the 3D interactor receive the captured
                                    // group, so the volume keeps its orientation across the layout
                                    // switch.
                                    model3D.Transform = volumeTransform;
                                    (cell.ViewerInteractors.interactorDic[FusionInteractorMgr.InteractorType.IT_3D] as Fusion3DInteractor).transformGroup = volumeTransform;
                                }
                            }
                        }

                        if (cell.PlanTypeIns != DicomPlanes.PLANE_VOL) {
                            // Re-lays out ROI objects for the scene's new viewport.
                            cell.ActiveScene.UpdateROIModels();
                        }
                        ResetCenterLines(cell);
                    }

                    RefreshVolume();
                });
            });

            ChangeInteractor(FusionInteractorMgr.InteractorType.IT_DEFAULT);
        }


        /// <summary>
        /// Chooses cells by SyncType: MODE_PLANE takes cells of the active cell's plane, MODE_PURE
        /// cells of the active scene's imaging type, MODE_FULL every cell, and anything else only
        /// the active cell. Each chosen scene applies its own pending DeltaScale and refreshes its
        /// zoom text and crosshair. DeltaScale is then reset to 1 for every scene, so deltas of
        /// unchosen scenes are dropped rather than applied later.
        /// </summary>
        private void ScaleFuserCell() {
            var activeSceneIndex = ViewerSceneMgr.SceneCollection.IndexOf(CurrentActiveScene);
            IEnumerable<FusionViewerCell> needResetCells;
            switch (SyncType) {
                case SynchronizationType.MODE_PLANE:
                    needResetCells = ViewerLayoutMgr.DisplayedCells.Where(c => c.PlanTypeIns == ActiveViewerCell.PlanTypeIns);
                    break;
                case SynchronizationType.MODE_PURE:
                    needResetCells = new List<FusionViewerCell>();
                    foreach (var viewerCell in ViewerLayoutMgr.DisplayedCells) {
                        var sceneCollectionIndex = ViewerSceneMgr.SceneCollection.IndexOf(viewerCell.ActiveScene);
                        // Compares imaging types through SceneCollection positions, which index
                        // LayoutInfoList.
                        if (LayoutInfoList[sceneCollectionIndex].Item2.Equals(LayoutInfoList[activeSceneIndex].Item2)) {
                            (needResetCells as List<FusionViewerCell>).Add(viewerCell);
                        }
                    }
                    break;
                case SynchronizationType.MODE_FULL:
                    needResetCells = ViewerLayoutMgr.DisplayedCells;
                    break;
                default:
                    needResetCells = new List<FusionViewerCell> { ActiveViewerCell };
                    break;
            }

            foreach (var cell in needResetCells) {
                cell.ActiveScene?.DoScale(cell.ActiveScene.DeltaScale);
                cell.UpdateZoomRatioInfo();

                if (cell.PlanTypeIns != DicomPlanes.PLANE_VOL) {
                    ResetCenterLines(cell);
                }
            }

            foreach (var viewerScene in ViewerSceneMgr.SceneCollection) {
                viewerScene.DeltaScale = 1.0;
            }
        }
        /// <summary>
        /// Selects cells exactly as ScaleFuserCell does, applies each scene's pending
        /// DeltaTranslation, and shifts that cell's center lines by the same pixel amount, because
        /// the lines are drawn in control pixels rather than in image coordinates. All pending
        /// translations are then zeroed.
        /// </summary>
        private void PanFuserCell() {
            var activeSceneIndex = ViewerSceneMgr.SceneCollection.IndexOf(CurrentActiveScene);
            IEnumerable<FusionViewerCell> needResetCells;
            switch (SyncType) {
                case SynchronizationType.MODE_PLANE:
                    needResetCells = ViewerLayoutMgr.DisplayedCells.Where(c => c.PlanTypeIns == ActiveViewerCell.PlanTypeIns);
                    break;
                case SynchronizationType.MODE_PURE:
                    needResetCells = new List<FusionViewerCell>();
                    foreach (var viewerCell in ViewerLayoutMgr.DisplayedCells) {
                        var sceneCollectionIndex = ViewerSceneMgr.SceneCollection.IndexOf(viewerCell.ActiveScene);
                        if (LayoutInfoList[sceneCollectionIndex].Item2.Equals(LayoutInfoList[activeSceneIndex].Item2)) {
                            (needResetCells as List<FusionViewerCell>).Add(viewerCell);
                        }
                    }
                    break;
                case SynchronizationType.MODE_FULL:
                    needResetCells = ViewerLayoutMgr.DisplayedCells;
                    break;
                default:
                    needResetCells = new List<FusionViewerCell> { ActiveViewerCell };
                    break;
            }

            foreach (var cell in needResetCells) {
                cell.ActiveScene?.DoPan(cell.ActiveScene.DeltaTranslation);

                var lines = VisualUtilities.FindVisualChildren<Line>(cell.ViewerControl);
                foreach (var line in lines) {
                    // Only lines tagged "centerLine" are moved; other lines in the control are
                    // left alone.
                    if (line.Tag != null && line.Tag.ToString() == "centerLine") {
                        line.X1 += cell.ActiveScene.DeltaTranslation.X;
                        line.X2 += cell.ActiveScene.DeltaTranslation.X;
                        line.Y1 += cell.ActiveScene.DeltaTranslation.Y;
                        line.Y2 += cell.ActiveScene.DeltaTranslation.Y;
                    }
                }
            }

            foreach (var viewerScene in ViewerSceneMgr.SceneCollection) {
                viewerScene.DeltaTranslation = new Vector(0, 0);
            }
        }


        /// <summary>
        /// Planar cells get the crosshair drag handlers and scrollbar-to-slice mapping; the volume
        /// cell gets scrollbar rotation, the isosurface slider and click-to-anchor.
        /// </summary>
        private void SetLineEventsOnCells() {
            foreach (var cell in ViewerLayoutMgr.DisplayedCells) {
                if (cell.PlanTypeIns != DicomPlanes.PLANE_VOL) {
                    var drawArea = cell.GetViewer().DrawingArea;
                    drawArea.MouseLeftButtonDown += ViewControl_MouseLeftButtonDown;
                    drawArea.MouseLeftButtonUp += Line_MouseLeftButtonUp;
                    drawArea.MouseMove += Line_MouseMove;
                    cell.ViewerControl.OnFusionViewRatioUpdated += UpdateFuserViewByScrollRatio;
                } else {
                    cell.ViewerControl.OnFusionViewDeltaRatioUpdated += UpdateVolumeViewByScrollDeltaRatio;
                    cell.GetViewer().GetSlider().ValueChanged += SsdSlider_ValueChanged;
                    cell.GetViewer().DrawingArea.MouseLeftButtonUp += VolumeCell_MouseLeftButtonUp;
                }
            }
        }

        /// <summary>
        /// A click on the volume cell with the default tool; UpdateFuserAnchor acts on a PT MIP only.
        /// </summary>
        private void VolumeCell_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            if (CurrentInteractorType == FusionInteractorMgr.InteractorType.IT_DEFAULT)
                UpdateFuserAnchor(e.GetPosition(sender as IInputElement));
        }

        /// <summary>
        /// Starts a crosshair drag only when the hover test has found a line. Double-clicks are
        /// ignored here so they reach the layout toggle. The mouse is captured so moves outside the
        /// canvas keep arriving, and the cell's tool is switched to default so the drag does not
        /// also pan or window the view; the previous tool is kept for restoring.
        /// </summary>
        private void ViewControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (e.ClickCount > 1)
                return;

            //检查是否到了Line的范围内，此时turn off sourceCell's interactor，为了避免在操作Line时，view依同步发生移动
            if (_lineUnderMouse != null) {
                _isLineHit = true;
                _mouseDownPosition = e.GetPosition(sender as IInputElement);
                Mouse.Capture(sender as Canvas);

                // The cell is matched by its Host being the canvas that raised the event.
                _currentViewerCell = ViewerLayoutMgr.DisplayedCells.FirstOrDefault(c => c.Host == (sender as Canvas));
                if (_currentViewerCell != null) {
                    _savedInteractor = (_currentViewerCell.ViewerInteractors.GetCurrentInteractor());
                    _currentViewerCell.ViewerInteractors.SetCurrentInteractor(FusionInteractorMgr.InteractorType.IT_DEFAULT, _currentViewerCell.Host);
                }
                // Marking the event handled keeps other handlers of this press from acting on it.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ends a drag and restores the saved tool, first passing it the release so it can finish
        /// its own state; e is null when Line_MouseMove calls this after leaving the image.
        /// Releasing capture also raises a move, which the guard in Line_MouseMove ignores because
        /// _isLineHit is already false.
        /// </summary>
        private void Line_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            _isLineHit = false;
            _lineUnderMouse = null;
            _dragIntersection = null;
            _lineStatus = CrossStatus.Normal;
            (sender as Canvas).ReleaseMouseCapture();

            if (_currentViewerCell != null) {
                foreach (var type in _currentViewerCell.ViewerInteractors.interactorDic) {
                    // The saved interactor's key is found by searching the dictionary, since only
                    // the instance was stored.
                    if (type.Value == _savedInteractor) {
                        _savedInteractor.WorkSpace_MouseLeftButtonUp(sender, e);
                        _currentViewerCell.ViewerInteractors.SetCurrentInteractor(type.Key, _currentViewerCell.Host);
                        _currentViewerCell = null;
                        _savedInteractor = null;
                    }
                }
                _currentViewerCell = null;
            }
        }

        /// <summary>
        /// When not dragging, it hit-tests the mouse against the two center lines and sets the
        /// cursor for the kind of hit. When dragging, it moves the crosshair by the step since the
        /// previous event, and the drag ends once the point leaves the image.
        /// </summary>
        private void Line_MouseMove(object sender, MouseEventArgs e) {
            var area = sender as Canvas;

            #region pure MouseMove，针对中心线的Position
            if (!_isLineHit) {
                _lineUnderMouse = null;
                var pt = e.GetPosition(sender as IInputElement);
                var tmpCell = ViewerLayoutMgr.DisplayedCells.FirstOrDefault(c => c.Host == (sender as Canvas));
                // Falls back to the first cell when the canvas is not a cell host.
                if (tmpCell == null) {
                    tmpCell = ViewerLayoutMgr.DisplayedCells.FirstOrDefault();
                }

                var centerLines = tmpCell.GetViewer().GetCenterLines();
                _lineStatus = VectorHelper.CheckCenterLineStatus(pt, centerLines[0], centerLines[1], out _lineUnderMouse);
                // A hidden line cannot be grabbed.
                if (_lineUnderMouse?.Visibility != Visibility.Visible) {
                    _lineStatus = CrossStatus.Normal;
                    _lineUnderMouse = null;
                }
                switch (_lineStatus) {
                    case CrossStatus.Locate:
                        area.Cursor = Cursors.SizeAll;
                        break;
                    case CrossStatus.Move:
                        area.Cursor = Cursors.Hand;
                        break;
                    case CrossStatus.Rotate:
                        area.Cursor = Cursors.Cross;
                        break;
                    default:
                        area.Cursor = Cursors.Arrow;
                        break;
                }
            }
            #endregion pure MouseMove，针对中心线的Position

            // Only between a press on a line and its release: the release's own capture release raises a move too.
            if (_isLineHit && _currentViewerCell != null && _lineUnderMouse != null) {
                var line = _lineUnderMouse;
                var centerLines = _currentViewerCell.GetViewer().GetCenterLines();
                var otherLine = centerLines.First(l => !(l == line));

                #region 获取相交点
                Point crossPoint = new Point();
                VectorHelper.TryGetLineSegmentIntersection(new Point(line.X1, line.Y1), new Point(line.X2, line.Y2),
                            new Point(otherLine.X1, otherLine.Y1), new Point(otherLine.X2, otherLine.Y2), out crossPoint, false);
                Vector center = new Vector(crossPoint.X, crossPoint.Y);
                #endregion 获取相交点

                Point currentPt = e.GetPosition(sender as IInputElement);
                if (_lineStatus == CrossStatus.Rotate) {
                    var sceneImg = (ViewerLayoutMgr.DisplayedCells.FirstOrDefault().ActiveScene.SceneObjList.Last(i => i is FusionSceneImg));
                    Vector origin = new Vector(sceneImg.X + sceneImg.Width * 0.5, sceneImg.Y + sceneImg.Height * 0.5);
                    double clockWise = VectorHelper.GetSignedAngle(origin, _mouseDownPosition - new Point(0, 0), currentPt - new Point(0, 0));

                    RotateCellCenterLine(_currentViewerCell, clockWise);
                } else if (_lineStatus == CrossStatus.Move) {
                    // A drag on the horizontal line only moves it vertically, and a drag on the
                    // vertical line only horizontally: a step of (5, 3) on the first line becomes
                    // (0, 3).
                    var variation = currentPt - _mouseDownPosition;
                    if (Equals(line, centerLines[0])) variation.X = 0;
                    if (Equals(line, centerLines[1])) variation.Y = 0;
                    // The step is added to the offset that the single-cell view uses to place its
                    // lines.
                    layoutChangeDelta += variation;
                    // The drag ends when the new point leaves the image or UpdateFuserCells
                    // rejects it.
                    if (!MoveCellCenterLine(_currentViewerCell, variation)) {
                        Line_MouseLeftButtonUp(sender, null);
                    }
                } else if (_lineStatus == CrossStatus.Locate) {
                    // Grabbing the intersection moves both lines by the whole step.
                    var variation = currentPt - _mouseDownPosition;
                    layoutChangeDelta += variation;
                    if (!MoveCellCenterLine(_currentViewerCell, variation)) {
                        Line_MouseLeftButtonUp(sender, null);
                    }
                }
                _mouseDownPosition = currentPt;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Wheel up steps by -0.01 and wheel down by +0.01. On the volume cell that turns it by 1%
        /// of a full turn (3.6 degrees); on a planar cell it steps the fuser's slice position.
        /// Failures are logged and shown.
        /// </summary>
        protected override void LayoutView_MouseWheel(object sender, MouseWheelEventArgs e) {
            try {
                var cell = ViewerLayoutMgr.DisplayedCells.FirstOrDefault(c => c.GetViewer().IsMouseOver);

                if (cell != null) {
                    if (cell.PlanTypeIns == DicomPlanes.PLANE_VOL) {
                        double mStep = e.Delta > 0 ? -0.01 : 0.01;
                        UpdateVolumeViewByScrollDeltaRatio(cell.ViewerControl, mStep);
                    } else {
                        double mStep = e.Delta > 0 ? -0.01 : 0.01;
                        ScrollFuser(cell, mStep);
                    }
                }
            } catch (Exception ex) {
                LogManager.GetLogger("Fusion").Error(ex.ToString());
                var custMsgBox = new CustomMessageBox();
                custMsgBox.ShowMessageBox(Application.Current.MainWindow, "鼠标操作失败！", TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Steps the fuser's index for the cell's plane, then updates every displayed cell on that
        /// plane, for example both the MR and PT transverse cells: per-slice scene swap, ROI data,
        /// image, scrollbar position and slice number. All crosshairs are redrawn afterwards,
        /// because the other planes' lines depend on this plane's position.
        /// </summary>
        private void ScrollFuser(FusionViewerCell pViewerCell, double pStep) {
            _fuser.StepToNextPlaneIndex(pViewerCell.PlanTypeIns, pStep);
            for (int i = 0; i < ViewerLayoutMgr.DisplayedCells.Count; i++) {
                if (ViewerLayoutMgr.DisplayedCells[i].PlanTypeIns == pViewerCell.PlanTypeIns) {

                    var cell = ViewerLayoutMgr.DisplayedCells[i];
                    var viewerSceneIndex = ViewerSceneMgr.SceneCollection.IndexOf(cell.ActiveScene);
                    var imagingType = LayoutInfoList[viewerSceneIndex].Item2;

                    var planeImage = _fuser.GetPlaneImageSource(cell.PlanTypeIns, imagingType, _fuser.GetCurrentPlaneIndex(cell.PlanTypeIns), ERefreshType.ALL);
                    //Roi Dataset
                    int width = 0, height = 0; double spacing = 0;
                    var pixelBytes = _fuser.GetRoiPixelBytesByPlaneIndex(cell.PlanTypeIns, imagingType, _fuser.GetCurrentPlaneIndex(cell.PlanTypeIns), ref width, ref height, ref spacing);
                    // The scene swap comes before the ROI upload, so the data lands in the scene
                    // of the new slice, which is now cell.ActiveScene.
                    UpdateRoiSceneAndReattach(cell, viewerSceneIndex, _fuser.GetCurrentPlaneIndex(cell.PlanTypeIns));
                    Vector pLeftTop = new Vector(), pScale = new Vector();
                    _fuser.GetRoiLeftTopOffsetScaleLdt(cell.PlanTypeIns, imagingType, ref pLeftTop, ref pScale);
                    SceneExtension.UpdateFusionROIDataset(cell.ActiveScene, pixelBytes, (ushort)width, (ushort)height, spacing, (ushort)(imagingType == ImagingType.MR ? 1 : 0), pLeftTop, pScale);

                    cell.ActiveScene.DisplayImageSource(planeImage);

                    double relativeRatio = _fuser.GetRelativePositionInPlane(ViewerLayoutMgr.DisplayedCells[i].PlanTypeIns);
                    // The scrollbar runs opposite to the fuser's relative position, so 1 - ratio
                    // is sent.
                    ViewerLayoutMgr.DisplayedCells[i].ViewerControl.OnFusionViewRatioChangedCallback(1 - relativeRatio);
                    ShowSliceNumber(ViewerLayoutMgr.DisplayedCells[i]);
                }
            }

            foreach (var cell in (ViewerLayoutMgr.DisplayedCells)) {
                ResetCenterLines(cell);
            }
        }

        /// <summary>
        /// The cell's corner shows its plane's current slice as a 1-based number; the volume cell
        /// shows none.
        /// </summary>
        private void ShowSliceNumber(FusionViewerCell pCell) {
            var vm = pCell.GetViewer().GetDicomInfoView().DataContext as FusionDicomInformationViewModel;
            if (pCell.PlanTypeIns != DicomPlanes.PLANE_VOL) {
                vm.IsInstanceNumberShow = Visibility.Visible;
                vm.InstanceNumberText = (_fuser.GetCurrentPlaneIndex(pCell.PlanTypeIns) + 1).ToString();
            } else {
                vm.IsInstanceNumberShow = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Scrollbar-driven counterpart of ScrollFuser: the ratio is inverted for the fuser and
        /// sent back to the control unchanged. For example, a scrollbar at 0.25 puts the fuser at
        /// relative position 0.75.
        /// </summary>
        private void ScrollFuserToRatio(FusionViewerCell pViewerCell, double pScrollRatio) {
            _fuser.StepToNextPlaneIndexByRatio(pViewerCell.PlanTypeIns, (1 - pScrollRatio));
            for (int i = 0; i < ViewerLayoutMgr.DisplayedCells.Count; i++) {
                if (ViewerLayoutMgr.DisplayedCells[i].PlanTypeIns == pViewerCell.PlanTypeIns) {

                    var cell = ViewerLayoutMgr.DisplayedCells[i];
                    var viewerSceneIndex = ViewerSceneMgr.SceneCollection.IndexOf(cell.ActiveScene);
                    var imagingType = LayoutInfoList[viewerSceneIndex].Item2;

                    var planeImage = _fuser.GetPlaneImageSource(cell.PlanTypeIns, imagingType, _fuser.GetCurrentPlaneIndex(cell.PlanTypeIns), ERefreshType.ALL);
                    //Roi Dataset
                    int width = 0, height = 0; double spacing = 0;
                    var pixelBytes = _fuser.GetRoiPixelBytesByPlaneIndex(cell.PlanTypeIns, imagingType, _fuser.GetCurrentPlaneIndex(cell.PlanTypeIns), ref width, ref height, ref spacing);
                    UpdateRoiSceneAndReattach(cell, viewerSceneIndex, _fuser.GetCurrentPlaneIndex(cell.PlanTypeIns));
                    Vector pLeftTop = new Vector(), pScale = new Vector();
                    _fuser.GetRoiLeftTopOffsetScaleLdt(cell.PlanTypeIns, imagingType, ref pLeftTop, ref pScale);
                    SceneExtension.UpdateFusionROIDataset(cell.ActiveScene, pixelBytes, (ushort)width, (ushort)height, spacing, (ushort)(imagingType == ImagingType.MR ? 1 : 0), pLeftTop, pScale);

                    cell.ActiveScene.DisplayImageSource(planeImage);
                    ViewerLayoutMgr.DisplayedCells[i].ViewerControl.OnFusionViewRatioChangedCallback(pScrollRatio);
                    ShowSliceNumber(ViewerLayoutMgr.DisplayedCells[i]);
                }
            }

            foreach (var cell in (ViewerLayoutMgr.DisplayedCells)) {
                ResetCenterLines(cell);
            }
        }

        /// <summary>
        /// Moves the crosshair by a pixel step converted to image fractions: 20 px on a 400 px wide
        /// image is +0.05. A point outside 0..1 on either axis returns false and leaves the drag
        /// point unchanged; otherwise the point is kept for the next step and the result of
        /// UpdateFuserCells is returned.
        /// </summary>
        private bool MoveCellCenterLine(FusionViewerCell pViewerCell, Vector pMoveVector) {
            var fusionSceneImg = pViewerCell.ActiveScene.GetSceneImage();
            var oldLines = GetPositionLinesInPlane(pViewerCell.PlanTypeIns);
            // Each move adds to the point the drag has reached, not to the current slice's centre.
            var oldIntersection = _dragIntersection ?? MprLine.GetIntersection(oldLines[0], oldLines[1]);
            var newIntersection = oldIntersection + new Vector(pMoveVector.X / fusionSceneImg.Width, pMoveVector.Y / fusionSceneImg.Height);

            if (newIntersection.X >= 0 && newIntersection.X <= 1 && newIntersection.Y >= 0 && newIntersection.Y <= 1) {
                _dragIntersection = newIntersection;
                return UpdateFuserCells(pViewerCell, newIntersection);
            }

            return false;
        }
        /// <summary>
        /// A click on a PT MIP volume sets the crosshair of the transverse and sagittal cells to
        /// the voxel it hits. The click is made relative to the image centre and scaled by the
        /// longer side: a 400 x 300 image and a position of (300, 150) give ((300 - 200) / 400,
        /// (150 - 150) / 400) = (0.25, 0). The voxel search undoes the accumulated wheel rotation.
        /// It does nothing without a Fuser or an active cell, for any active cell other than the
        /// volume, or for other volume types.
        /// </summary>
        public void UpdateFuserAnchor(Point pHitPoint) {
            if (_fuser == null || ActiveViewerCell == null) return;

            if (ActiveViewerCell.PlanTypeIns == DicomPlanes.PLANE_VOL) {
                var sceneCollectionIndex = ViewerSceneMgr.SceneCollection.IndexOf(ActiveViewerCell.ActiveScene);
                if (LayoutInfoList[sceneCollectionIndex].Item2 == ImagingType.PT && _volume3DType == Volume3DType.MIP) {
                    var voxelLdt = _fuser.GetVoxelLdtPt(EPlaneType.PLANE_VOL);

                    var voxelData = _fuser.GetVoxelDataPt();

                    var viewSceneImg = ActiveViewerCell.ActiveScene.GetSceneImage();
                    var realPosition = viewSceneImg.GetAbsPosition(new Vector(pHitPoint.X, pHitPoint.Y)) - viewSceneImg.GetRotationVertex(viewSceneImg.Visuals.First().TranslationPoint, viewSceneImg.AngleRotation);
                    var maxSide = Math.Max(viewSceneImg.Width, viewSceneImg.Height);
                    var clickPointRelative = new Point((realPosition.X - viewSceneImg.Width / 2) / maxSide, (realPosition.Y - viewSceneImg.Height / 2) / maxSide); //要传入的点是相对于控件中心的
                    var anchorPnt = FuserVoxelUtil.SearchNormalizedAnchor(voxelData, voxelLdt.Value, clickPointRelative, MatrixOperation.Inverse(RenderRotateProduct));
                    // A click that hits no voxel shows a message and changes nothing.
                    if (anchorPnt == null) {
                        MessageBox.Show("Invalid position.");
                        return;
                    }

                    // coronalAnchor uses X and -Z of the hit voxel and is applied to the TRA cell;
                    // sagittalAnchor uses X and Y and is applied to the SAG cell; 0.5 is added to
                    // each coordinate.
                    var coronalAnchor = new Point(anchorPnt.OriginalNormPos.X + 0.5, -anchorPnt.OriginalNormPos.Z + 0.5);
                    var sagittalAnchor = new Point(anchorPnt.OriginalNormPos.X + 0.5, anchorPnt.OriginalNormPos.Y + 0.5);

                    var coronalCell = ViewerLayoutMgr.DisplayedCells.FirstOrDefault(c => c.PlanTypeIns == DicomPlanes.PLANE_TRA);
                    var sagittalCell = ViewerLayoutMgr.DisplayedCells.FirstOrDefault(c => c.PlanTypeIns == DicomPlanes.PLANE_SAG);

                    if (coronalCell != null) {
                        Vector pLeftTop = new Vector(), pScale = new Vector();
                        _fuser.GetRoiLeftTopOffsetScaleLdt(FuserPlanes.PLANE_TRA, ImagingType.PT, ref pLeftTop, ref pScale);
                        // The ROI offset and scale place the point within the plane's letterboxed
                        // cell area, the space that UpdateFuserCells expects.
                        coronalAnchor.X = coronalAnchor.X * pScale.X + pLeftTop.X;
                        coronalAnchor.Y = coronalAnchor.Y * pScale.Y + pLeftTop.Y;
                        UpdateFuserCells(coronalCell, coronalAnchor);
                    }
                    if (sagittalCell != null) {
                        Vector pLeftTop = new Vector(), pScale = new Vector();
                        _fuser.GetRoiLeftTopOffsetScaleLdt(FuserPlanes.PLANE_SAG, ImagingType.PT, ref pLeftTop, ref pScale);
                        sagittalAnchor.X = sagittalAnchor.X * pScale.X + pLeftTop.X;
                        sagittalAnchor.Y = sagittalAnchor.Y * pScale.Y + pLeftTop.Y;
                        UpdateFuserCells(sagittalCell, sagittalAnchor);
                    }
                }
            }
        }

        private void RotateCellCenterLine(FusionViewerCell acell, double angle) {
        }

        /// <summary>
        /// Moves the image object and view state (scale, centre, translation, viewport size,
        /// ROI-hidden flag) from the cell's current scene to the scene for the new slice, replaces
        /// it in SceneCollection, and reattaches the cell. Each slice thus keeps its ROIs while
        /// zoom and pan carry over. pNewSliceNumber must be within the stack's length.
        /// </summary>
        private void UpdateRoiSceneAndReattach(FusionViewerCell pCell, int pCellIndex, int pNewSliceNumber) {
            var tmpScene = ViewerSceneMgr.SceneCollection[pCellIndex];
            var newScene = (RoiSceneStacksList[pCellIndex][pNewSliceNumber]);
            newScene.Scale = tmpScene.Scale;
            newScene.DeltaScale = tmpScene.DeltaScale;
            newScene.CenterX = tmpScene.CenterX;
            newScene.CenterY = tmpScene.CenterY;
            newScene.IsHideROI = tmpScene.IsHideROI;
            var tmpSize = tmpScene.Size;
            var sceneImgOriginal = tmpScene.PopFrontSceneImg();
            sceneImgOriginal.Parent = newScene;
            newScene.PushFrontSceneImg(sceneImgOriginal);
            newScene.UpdateViewPort(tmpSize);
            newScene.Translation = tmpScene.Translation;
            newScene.DeltaTranslation = tmpScene.DeltaTranslation;
            pCell.Detach(tmpScene);
            ViewerSceneMgr.ReplaceFusionScene(pCellIndex, newScene, RoiSceneStacksList.Count);
            pCell.Attach(ViewerSceneMgr.SceneCollection[pCellIndex]);
        }
        /// <summary>
        /// Takes a normalized point in the cell's letterboxed square and converts it to fractions
        /// of the image: with a ratio of 2, h = 0.5 and yOffset = 0.25, so (0.3, 0.45) gives x 0.3
        /// and y 0.4. For every imaging type it sets the first orthogonal cell's slice from y and
        /// the second's from x. It returns false, before any change, if the point is outside the
        /// image; otherwise it redraws the crosshairs and slice numbers and returns true.
        /// </summary>
        public bool UpdateFuserCells(FusionViewerCell pViewCell, Point pNewInteractPoint) {
            DicomPlanes[] mOrthoPlanes = null;
            double mWHR = 1.0;
            switch (pViewCell.PlanTypeIns) {
                case DicomPlanes.PLANE_TRA:
                    mOrthoPlanes = new DicomPlanes[] { DicomPlanes.PLANE_SAG, DicomPlanes.PLANE_COR };
                    mWHR = _fuser.GetWidthToHeightRatioInPlane(FuserPlanes.PLANE_TRA);
                    break;
                case DicomPlanes.PLANE_SAG:
                    mOrthoPlanes = new DicomPlanes[] { DicomPlanes.PLANE_TRA, DicomPlanes.PLANE_COR };
                    mWHR = _fuser.GetWidthToHeightRatioInPlane(FuserPlanes.PLANE_SAG);
                    break;
                case DicomPlanes.PLANE_COR:
                    mOrthoPlanes = new DicomPlanes[] { DicomPlanes.PLANE_TRA, DicomPlanes.PLANE_SAG };
                    mWHR = _fuser.GetWidthToHeightRatioInPlane(FuserPlanes.PLANE_COR);
                    break;
            }

            var listTypes = new List<ImagingType>() { ImagingType.MR, ImagingType.CT, ImagingType.PT };
            foreach (var imagingType in listTypes) {
                var typeCells = new List<FusionViewerCell>();
                // Cells and layout entries are paired here by position in DisplayedCells, not
                // through SceneCollection.
                for (int i = 0; i < ViewerLayoutMgr.DisplayedCells.Count; i++) {
                    if (LayoutInfoList[i].Item2 == imagingType)
                        typeCells.Add(ViewerLayoutMgr.DisplayedCells[i]);
                }
                var orthoCells = new FusionViewerCell[] { typeCells.FirstOrDefault(ce => ce.PlanTypeIns == mOrthoPlanes[0]), typeCells.FirstOrDefault(ce => ce.PlanTypeIns == mOrthoPlanes[1]) };
                var h = mWHR >= 1 ? 1 / mWHR : 1;
                var w = h * mWHR;
                var xOffset = (1 - w) / 2;
                var yOffset = (1 - h) / 2;
                var relativeX = (pNewInteractPoint.X - xOffset) / w;
                var relativeY = (pNewInteractPoint.Y - yOffset) / h;

                // The range test does not depend on the imaging type, so a point outside the image
                // fails on the first pass before any cell changes.
                if (relativeX >= 0 && relativeX <= 1 && relativeY >= 0 && relativeY <= 1) {
                    if (orthoCells[0] != null) {
                        var planeImage = _fuser.GetPlaneImageSource(mOrthoPlanes[0], imagingType, _fuser.GetPlaneIndexByRelativePos(mOrthoPlanes[0], relativeY), ERefreshType.ALL);
                        //Roi Dataset
                        int width = 0, height = 0; double spacing = 0;
                        var pixelBytes = _fuser.GetRoiPixelBytesByPlaneIndex(mOrthoPlanes[0], imagingType, _fuser.GetPlaneIndexByRelativePos(mOrthoPlanes[0], relativeY), ref width, ref height, ref spacing);
                        var viewSceneCollectionIndex = ViewerSceneMgr.SceneCollection.IndexOf(orthoCells[0].ActiveScene);
                        UpdateRoiSceneAndReattach(orthoCells[0], viewSceneCollectionIndex, _fuser.GetPlaneIndexByRelativePos(mOrthoPlanes[0], relativeY));
                        Vector pLeftTop = new Vector(), pScale = new Vector();
                        _fuser.GetRoiLeftTopOffsetScaleLdt(mOrthoPlanes[0], imagingType, ref pLeftTop, ref pScale);
                        SceneExtension.UpdateFusionROIDataset(orthoCells[0].ActiveScene, pixelBytes, (ushort)width, (ushort)height, spacing, (ushort)(imagingType == ImagingType.MR ? 1 : 0), pLeftTop, pScale);
                        orthoCells[0].ActiveScene.DisplayImageSource(planeImage);
                        // The scrollbar is set to 1 - y, matching the inverted direction used
                        // while scrolling.
                        orthoCells[0].ViewerControl.OnFusionViewRatioChangedCallback(1 - relativeY);
                    }
                    if (orthoCells[1] != null) {
                        var planeImage = _fuser.GetPlaneImageSource(mOrthoPlanes[1], imagingType, _fuser.GetPlaneIndexByRelativePos(mOrthoPlanes[1], relativeX), ERefreshType.ALL);
                        //Roi Dataset
                        int width = 0, height = 0; double spacing = 0;
                        var pixelBytes = _fuser.GetRoiPixelBytesByPlaneIndex(mOrthoPlanes[1], imagingType, _fuser.GetPlaneIndexByRelativePos(mOrthoPlanes[1], relativeX), ref width, ref height, ref spacing);
                        var viewSceneCollectionIndex = ViewerSceneMgr.SceneCollection.IndexOf(orthoCells[1].ActiveScene);
                        UpdateRoiSceneAndReattach(orthoCells[1], viewSceneCollectionIndex, _fuser.GetPlaneIndexByRelativePos(mOrthoPlanes[1], relativeX));
                        Vector pLeftTop = new Vector(), pScale = new Vector();
                        _fuser.GetRoiLeftTopOffsetScaleLdt(mOrthoPlanes[1], imagingType, ref pLeftTop, ref pScale);
                        SceneExtension.UpdateFusionROIDataset(orthoCells[1].ActiveScene, pixelBytes, (ushort)width, (ushort)height, spacing, (ushort)(imagingType == ImagingType.MR ? 1 : 0), pLeftTop, pScale);
                        orthoCells[1].ActiveScene.DisplayImageSource(planeImage);
                        orthoCells[1].ViewerControl.OnFusionViewRatioChangedCallback(1 - relativeX);
                    }
                } else {
                    return false;
                }
            }

            // The single-cell view places its lines from the drag offset; grids recompute every
            // planar cell's lines from the fuser.
            if (Row == 1 && Column == 1) {
                SetCenterLine(pViewCell);
            } else {
                foreach (var cell in ViewerLayoutMgr.DisplayedCells) {
                    if (cell.PlanTypeIns != DicomPlanes.PLANE_VOL) {
                        ResetCenterLines(cell);
                    }
                }
            }
            foreach (var item in ViewerLayoutMgr.DisplayedCells) {
                ShowSliceNumber(item);
            }
            return true;
        }
        /// <summary>
        /// An invalid range is replaced by the default preset first. When the Fuser accepts the
        /// range, non-MR planar cells are redrawn with the SUV_RANGE refresh, and PT cells also
        /// receive the window derived from that range; if the Fuser rejects it, nothing is redrawn.
        /// </summary>
        public void UpdateFuserCellsBySuvRange(double pLow, double pHigh) {
            if (_fuser == null) return;
            RefreshRangeFromPresetToFinal(ref pLow, ref pHigh);

            if (_fuser.SetSuvRange(pLow, pHigh)) {
                for (int i = 0; i < ViewerLayoutMgr.DisplayedCells.Count; i++) {
                    var cell = ViewerLayoutMgr.DisplayedCells[i];
                    var sceneIndex = ViewerSceneMgr.SceneCollection.IndexOf(cell.ActiveScene);
                    if (cell.PlanTypeIns != DicomPlanes.PLANE_VOL && LayoutInfoList[sceneIndex].Item2 != ImagingType.MR) {
                        var planeImage = _fuser.GetPlaneImageSource(cell.PlanTypeIns, LayoutInfoList[sceneIndex].Item2, _fuser.GetCurrentPlaneIndex(cell.PlanTypeIns), ERefreshType.SUV_RANGE);
                        cell.ActiveScene.DisplayImageSource(planeImage);

                        if (LayoutInfoList[sceneIndex].Item2 == ImagingType.PT) {
                            double mWinWidth = 0, mWinLevel = 0;
                            FuseStatics.CalculatePETWindowingPixel(_fuser.gpFirstSliceInfo, pLow, pHigh, ref mWinWidth, ref mWinLevel);

                            cell.GetViewer()?.UpdateWWWL(mWinWidth, mWinLevel);
                            cell.ActiveScene.WindowWidth = mWinWidth;
                            cell.ActiveScene.WindowLevel = mWinLevel;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies an SUV range only to the volume, and only when the layout has a volume entry
        /// whose modality is PT; the range becomes a pixel window through the same conversion the
        /// PT planar cells use.
        /// </summary>
        public void UpdateFuser3DCellsBySuvFinalRange(double pFinalLow, double pFinalHigh) {
            if (_fuser == null) return;
            RefreshRangeFromPresetToFinal(ref pFinalLow, ref pFinalHigh);

            if (LayoutInfoList.Any(x => x.Item3 == DicomPlanes.PLANE_VOL) && _cell3DModality == VolumeModality.PT) {
                if (_fuser.SetSuvRange(pFinalLow, pFinalHigh)) {
                    var volumeCell = ViewerLayoutMgr.DisplayedCells.FirstOrDefault(x => x.PlanTypeIns == DicomPlanes.PLANE_VOL);
                    if (volumeCell == null) return;

                    double mWinWidth = 0, mWinLevel = 0;
                    FuseStatics.CalculatePETWindowingPixel(_fuser.gpFirstSliceInfo, pFinalLow, pFinalHigh, ref mWinWidth, ref mWinLevel);
                    _image3D.ApplyWindowing(mWinWidth, mWinLevel);

                    if (volumeCell.ActiveScene != null) {
                        volumeCell.ActiveScene.WindowWidth = mWinWidth;
                        volumeCell.ActiveScene.WindowLevel = mWinLevel;
                    }
                    _image3D.Render(volumeCell);

                    volumeCell?.GetViewer()?.UpdateWWWL(mWinWidth, mWinLevel);
                }
            }
        }
        /// <summary>
        /// Stores the palette for later initializations and redraws every non-MR planar cell with
        /// the PALETTE refresh.
        /// </summary>
        public void UpdateFuserCellsByPaletteOfPT(EPaletteTypes pPaletteType) {
            CurrentPaletteType = pPaletteType;
            _fuser.SetPaletteTypeOfPT(pPaletteType);
            for (int i = 0; i < ViewerLayoutMgr.DisplayedCells.Count; i++) {
                var cell = ViewerLayoutMgr.DisplayedCells[i];
                var sceneIndex = ViewerSceneMgr.SceneCollection.IndexOf(cell.ActiveScene);

                if (cell.PlanTypeIns != DicomPlanes.PLANE_VOL && LayoutInfoList[sceneIndex].Item2 != ImagingType.MR) {
                    var planeImage = _fuser.GetPlaneImageSource(cell.PlanTypeIns, LayoutInfoList[sceneIndex].Item2, _fuser.GetCurrentPlaneIndex(cell.PlanTypeIns), ERefreshType.PALETTE);
                    cell.ActiveScene.DisplayImageSource(planeImage);
                }
            }
        }
        public void UpdateFunctionalCellsColorized(bool pIsColorized) {
            // Repeating the current state, or having no Fuser yet, is a no-op; otherwise only PT
            // planar cells are redrawn.
            if (pIsColorized == IsFunctionalColorized || _fuser == null) return;

            _fuser.SetFunctionalImgColorization(pIsColorized);
            IsFunctionalColorized = pIsColorized;
            foreach (var cell in ViewerLayoutMgr.DisplayedCells) {
                var sceneIndex = ViewerSceneMgr.SceneCollection.IndexOf(cell.ActiveScene);

                if (cell.PlanTypeIns != DicomPlanes.PLANE_VOL && LayoutInfoList[sceneIndex].Item2 == ImagingType.PT) {
                    var planeImage = _fuser.GetPlaneImageSource(cell.PlanTypeIns, LayoutInfoList[sceneIndex].Item2, _fuser.GetCurrentPlaneIndex(cell.PlanTypeIns), ERefreshType.PALETTE);
                    cell.ActiveScene.DisplayImageSource(planeImage);
                }
            }
        }
        /// <summary>
        /// Returns 10 when the active cell's scene is typed PT, 1 for other types, and 0 with no
        /// active cell.
        /// </summary>
        public double GetDeltaRate() {
            if (ActiveViewerCell == null) return 0;
            int activeSceneIndex = ViewerSceneMgr.SceneCollection.IndexOf(ActiveViewerCell.ActiveScene);
            if (LayoutInfoList[activeSceneIndex].Item2 == ImagingType.PT) {
                return 10;
            } else {
                return 1;
            }
        }
        /// <summary>
        /// Applies a window with behaviour that depends on the active cell. When the active cell is
        /// planar, or for a global preset, non-PT planar cells take it as the anatomical window,
        /// unless the active cell is PT and this is not a global preset. When the active cell is
        /// PT, PT cells take the window and every non-MR planar cell gets the SUV range at its
        /// edges. When the active cell is the volume and this is not a global preset, the volume
        /// takes it and, for an MR volume, so do non-PT planar cells. The volume is never windowed
        /// while spinning.
        /// </summary>
        public void UpdateFuserCellsByWWWL(double pWinLevel, double pWinWidth, bool pIsGlobalPreset = false) {
            if (_fuser == null) return;

            //applying default value when the values are invalid
            if (!(!double.IsNaN(pWinLevel) && !double.IsNaN(pWinWidth)) || pWinWidth <= 0) {
                _fuser.GetDefaultWWWLOfCT(ref pWinLevel, ref pWinWidth);
            }

            if (ActiveViewerCell == null) ActiveViewerCell = ViewerLayoutMgr.DisplayedCells.FirstOrDefault();
            var sceneCollectionIndex = ViewerSceneMgr.SceneCollection.IndexOf(ActiveViewerCell.ActiveScene);
            double lowVal = 0, highVal = 0;
            if (ActiveViewerCell.PlanTypeIns != DicomPlanes.PLANE_VOL || pIsGlobalPreset) {
                for (int i = 0; i < ViewerLayoutMgr.DisplayedCells.Count; i++) {
                    var cell = ViewerLayoutMgr.DisplayedCells[i];
                    var tmpSceneIndex = ViewerSceneMgr.SceneCollection.IndexOf(cell.ActiveScene);
                    if (cell.PlanTypeIns != DicomPlanes.PLANE_VOL) {
                        if ((!(LayoutInfoList[sceneCollectionIndex].Item2 == ImagingType.PT) || pIsGlobalPreset) && !(LayoutInfoList[tmpSceneIndex].Item2 == ImagingType.PT)) {
                            cell.GetViewer()?.UpdateWWWL(pWinWidth, pWinLevel);
                            cell.ActiveScene.WindowWidth = pWinWidth;
                            cell.ActiveScene.WindowLevel = pWinLevel;
                            _fuser.SetWWWLOfCT(pWinLevel, pWinWidth);
                            var planeImage = _fuser.GetPlaneImageSource(cell.PlanTypeIns, LayoutInfoList[tmpSceneIndex].Item2, _fuser.GetCurrentPlaneIndex(cell.PlanTypeIns), ERefreshType.BG_IMAGE);
                            cell.ActiveScene.DisplayImageSource(planeImage);
                        }

                        if (LayoutInfoList[sceneCollectionIndex].Item2 == ImagingType.PT
                            && !(LayoutInfoList[tmpSceneIndex].Item2 == ImagingType.MR)) {
                            if (LayoutInfoList[tmpSceneIndex].Item2 != ImagingType.CT) {
                                cell.GetViewer()?.UpdateWWWL(pWinWidth, pWinLevel);
                                cell.ActiveScene.WindowWidth = pWinWidth;
                                cell.ActiveScene.WindowLevel = pWinLevel;
                            }
                            // The window edges are level - width / 2 and level + width / 2: level
                            // 300 and width 200 give pixel values 200 and 400, which are converted
                            // to SUV; the range is applied only if both conversions succeed.
                            if (FuseStatics.CalculateSUValueFromPixel(_fuser.gpFirstSliceInfo, pWinLevel - pWinWidth / 2, out lowVal) && FuseStatics.CalculateSUValueFromPixel(_fuser.gpFirstSliceInfo, pWinLevel + pWinWidth / 2, out highVal)) {
                                if (_fuser.SetSuvRange(lowVal, highVal)) {
                                    var planeImage = _fuser.GetPlaneImageSource(cell.PlanTypeIns, LayoutInfoList[tmpSceneIndex].Item2, _fuser.GetCurrentPlaneIndex(cell.PlanTypeIns), ERefreshType.SUV_RANGE);
                                    cell.ActiveScene.DisplayImageSource(planeImage);
                                }
                            }
                        }
                    } else if (_cell3DModality == VolumeModality.MR) {
                        if (!_isSpinChecked) {
                            cell.GetViewer()?.UpdateWWWL(pWinWidth, pWinLevel);
                            cell.ActiveScene.WindowWidth = pWinWidth;
                            cell.ActiveScene.WindowLevel = pWinLevel;
                            _image3D.ApplyWindowing(pWinWidth, pWinLevel);
                            _image3D.Render(cell);
                        }
                    }
                }
            } else {
                for (int i = 0; i < ViewerLayoutMgr.DisplayedCells.Count; i++) {
                    var cell = ViewerLayoutMgr.DisplayedCells[i];
                    var tmpSceneIndex = ViewerSceneMgr.SceneCollection.IndexOf(cell.ActiveScene);

                    if (cell.PlanTypeIns == DicomPlanes.PLANE_VOL) {
                        if (!_isSpinChecked) {
                            cell.GetViewer()?.UpdateWWWL(pWinWidth, pWinLevel);
                            cell.ActiveScene.WindowWidth = pWinWidth;
                            cell.ActiveScene.WindowLevel = pWinLevel;
                            _image3D.ApplyWindowing(pWinWidth, pWinLevel);
                            _image3D.Render(cell);
                        }
                    } else if (_cell3DModality == VolumeModality.MR) {
                        if (LayoutInfoList[sceneCollectionIndex].Item2 != ImagingType.PT && !(LayoutInfoList[tmpSceneIndex].Item2 == ImagingType.PT)) {
                            cell.GetViewer()?.UpdateWWWL(pWinWidth, pWinLevel);
                            cell.ActiveScene.WindowWidth = pWinWidth;
                            cell.ActiveScene.WindowLevel = pWinLevel;
                            _fuser.SetWWWLOfCT(pWinLevel, pWinWidth);
                            var planeImage = _fuser.GetPlaneImageSource(cell.PlanTypeIns, LayoutInfoList[tmpSceneIndex].Item2, _fuser.GetCurrentPlaneIndex(cell.PlanTypeIns), ERefreshType.BG_IMAGE);
                            cell.ActiveScene.DisplayImageSource(planeImage);
                        }
                    }
                }
            }
        }
        public void UpdateFuserCellsByFuseRatio(double pFuseRatio) {
            // Changes smaller than 0.005 are ignored: going from 0.5 to 0.503 does nothing.
            if (Math.Abs(CurrentFuseRatio - pFuseRatio) < 0.005) return;
            CurrentFuseRatio = pFuseRatio;
            _fuser.SetFuseRatio(pFuseRatio);
            for (int i = 0; i < ViewerLayoutMgr.DisplayedCells.Count; i++) {
                var cell = ViewerLayoutMgr.DisplayedCells[i];
                var sceneIndex = ViewerSceneMgr.SceneCollection.IndexOf(cell.ActiveScene);

                // Only planar cells typed CT are redrawn with the new ratio.
                if (cell.PlanTypeIns != DicomPlanes.PLANE_VOL && LayoutInfoList[sceneIndex].Item2 == ImagingType.CT) {
                    var planeImage = _fuser.GetPlaneImageSource(cell.PlanTypeIns, LayoutInfoList[sceneIndex].Item2, _fuser.GetCurrentPlaneIndex(cell.PlanTypeIns), ERefreshType.FUSE_RATIO);
                    cell.ActiveScene.DisplayImageSource(planeImage);
                }
            }
        }
        /// <summary>
        /// Maps a scrollbar position on a planar cell to a slice through ScrollFuserToRatio;
        /// controls that are not displayed cells are ignored.
        /// </summary>
        private void UpdateFuserViewByScrollRatio(object pFusionViewCtrl, double pRatio) {
            var mFusionViewCtrl = pFusionViewCtrl as FusionViewerControl;
            if (mFusionViewCtrl != null) {
                FusionViewerCell tmpViewerCell = ViewerLayoutMgr.DisplayedCells.FirstOrDefault(c => c.ViewerControl.Equals(mFusionViewCtrl));

                if (tmpViewerCell != null) {
                    ScrollFuserToRatio(tmpViewerCell, pRatio);
                }
            }
        }
        /// <summary>
        /// Turns the volume about the vertical axis by a fraction of a full turn: 0.01 gives 0.0628
        /// rad, or 3.6 degrees. The Fuser volume receives the rotation as a 4 x 4 matrix and is
        /// re-rendered; each WPF model gets a new group that wraps its previous transform plus a
        /// -3.6 degree axis rotation; RenderRotateProduct is multiplied by the same rotation.
        /// Ignored while spinning.
        /// </summary>
        private void UpdateVolumeViewByScrollDeltaRatio(object pFusionViewCtrl, double pDeltaRatio) {
            if (_isSpinChecked) return;

            var mFusionViewCtrl = pFusionViewCtrl as FusionViewerControl;
            if (mFusionViewCtrl != null) {
                FusionViewerCell tmpViewerCell = ViewerLayoutMgr.DisplayedCells.FirstOrDefault(c => c.ViewerControl.Equals(mFusionViewCtrl));

                if (tmpViewerCell != null && tmpViewerCell.ActiveScene != null) {
                    var currentAngle = 2 * Math.PI * (pDeltaRatio);
                    _image3D?.Rotate((float)(Math.Cos(currentAngle)), 0, (float)(Math.Sin(currentAngle)), 0, 0, 1, 0, 0, -1.0f * (float)(Math.Sin(currentAngle)), 0, (float)(Math.Cos(currentAngle)), 0, 0, 0, 0, 1);
                    _image3D?.Render(tmpViewerCell);

                    var rotTransform = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), -(360 * pDeltaRatio)));
                    var viewPort = tmpViewerCell.GetViewer().GetViewPort3D();
                    var visual3DModel = (((viewPort.Children.First() as ModelVisual3D).Content) as Model3DGroup).Children;
                    foreach (var item in visual3DModel) {
                        var transformGroup = new Transform3DGroup();
                        transformGroup.Children.Add(item.Transform);
                        transformGroup.Children.Add(rotTransform);
                        item.Transform = transformGroup;
                    }
                    // The upper-left 3 x 3 of the WPF rotation becomes the matrix that
                    // UpdateFuserAnchor later inverts.
                    var rotationMatrix = new Matrix3F32((float)rotTransform.Value.M11, (float)rotTransform.Value.M12, (float)rotTransform.Value.M13, (float)rotTransform.Value.M21, (float)rotTransform.Value.M22, (float)rotTransform.Value.M23, (float)rotTransform.Value.M31, (float)rotTransform.Value.M32, (float)rotTransform.Value.M33);
                    RenderRotateProduct = MatrixOperation.Multiply(rotationMatrix, RenderRotateProduct);
                }
            }
        }
        /// <summary>
        /// Replaces a range with the default preset for the body part when either end is NaN or
        /// negative or the high end is below the low end; (2, 1) is replaced, while (1, 1) is kept.
        /// </summary>
        public void RefreshRangeFromPresetToFinal(ref double pPresetLow, ref double pPresetHigh) {
            if (double.IsNaN(pPresetLow) || double.IsNaN(pPresetHigh) || pPresetLow < 0 || pPresetHigh < 0 || pPresetHigh < pPresetLow) {
                PETSUVRangeLUT.GetFinalRange(PresetSUVType.DEF_PRESET, _fuser.gpFirstSliceInfo.BodyPartExamined, ref pPresetLow, ref pPresetHigh);
            }
        }

        /// <summary>
        /// Announces the Fuser's current range on the given dispatcher; does nothing before
        /// initialization.
        /// </summary>
        public void CallbackSuvRangeUpdatedTrigger(Dispatcher pDispatcher) {
            if (_fuser == null) return;
            var mLow = 0.0;
            var mHigh = 0.0;
            _fuser?.GetCurrentSuvRange(ref mLow, ref mHigh);
            pDispatcher.Invoke(() => {
                CallbackSuvRangeUpdated?.Invoke(mLow, mHigh);
            });
        }
        /// <summary>
        /// Moves the anatomical volume by millimetre deltas and, depending on the type, resets one
        /// axis of both volumes, or all of the geometry, to the original. PLT_COR resets X, so an X
        /// delta passed with it is discarded. LDT is a value type, so the edits act on copies until
        /// UpdateFuserVoxelLdt. It is refused with a single displayed cell, and refused when the
        /// first position ends up more than 2000 mm from the original on any axis. Afterwards the
        /// stacks are rebuilt and every planar cell is reloaded at its current slice.
        /// </summary>
        public void UpdateFusetLdtOffset(FusionLdtType pLdtType, double pTransDeltaXmm = 0, double pTransDeltaYmm = 0, double pTransDeltaZmm = 0) {
            if (ViewerLayoutMgr.DisplayedCells.Count <= 1) {
                var custMsgBox = new CustomMessageBox();
                custMsgBox.ShowMessageBox(Application.Current.MainWindow, TranslationManager.Instance.TranslationProvider.Translate("SingleViewForbiddenKey").ToString(), TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            var cMrLdt = _fuser.GetVoxelLdt(ImagingType.MR, EPlaneType.PLANE_VOL);
            var pLdt = _fuser.GetVoxelLdt(ImagingType.PT, EPlaneType.PLANE_VOL);

            if (cMrLdt != null && pLdt != null && _cOriginalLdt.HasValue && _pOriginalLdt.HasValue) {
                // The functional geometry changes only through the reset cases; the deltas apply
                // to the anatomical volume alone.
                LDT tmpCvol = cMrLdt.Value, tmpPvol = pLdt.Value;
                tmpCvol.gImagePositionFirst.X += pTransDeltaXmm;
                tmpCvol.gImagePositionFirst.Y += pTransDeltaYmm;
                tmpCvol.gImagePositionFirst.Z += pTransDeltaZmm;
                tmpCvol.gImagePositionLast.X += pTransDeltaXmm;
                tmpCvol.gImagePositionLast.Y += pTransDeltaYmm;
                tmpCvol.gImagePositionLast.Z += pTransDeltaZmm;

                switch (pLdtType) {
                    case FusionLdtType.PLT_COR:
                        tmpCvol.gImagePositionFirst.X = _cOriginalLdt.Value.gImagePositionFirst.X;
                        tmpCvol.gImagePositionLast.X = _cOriginalLdt.Value.gImagePositionLast.X;
                        tmpPvol.gImagePositionFirst.X = _pOriginalLdt.Value.gImagePositionFirst.X;
                        tmpPvol.gImagePositionLast.X = _pOriginalLdt.Value.gImagePositionLast.X;
                        break;
                    case FusionLdtType.PLT_SAG:
                        tmpCvol.gImagePositionFirst.Y = _cOriginalLdt.Value.gImagePositionFirst.Y;
                        tmpCvol.gImagePositionLast.Y = _cOriginalLdt.Value.gImagePositionLast.Y;
                        tmpPvol.gImagePositionFirst.Y = _pOriginalLdt.Value.gImagePositionFirst.Y;
                        tmpPvol.gImagePositionLast.Y = _pOriginalLdt.Value.gImagePositionLast.Y;
                        break;
                    case FusionLdtType.PLT_TRA:
                        tmpCvol.gImagePositionFirst.Z = _cOriginalLdt.Value.gImagePositionFirst.Z;
                        tmpCvol.gImagePositionLast.Z = _cOriginalLdt.Value.gImagePositionLast.Z;
                        tmpPvol.gImagePositionFirst.Z = _pOriginalLdt.Value.gImagePositionFirst.Z;
                        tmpPvol.gImagePositionLast.Z = _pOriginalLdt.Value.gImagePositionLast.Z;
                        break;
                    case FusionLdtType.PLT_ZERO:
                        tmpCvol = _cOriginalLdt.Value;
                        tmpPvol = _pOriginalLdt.Value;
                        break;
                    case FusionLdtType.PLT_NONE:
                    default:
                        break;
                }

                if (Math.Abs(tmpCvol.gImagePositionFirst.X - _cOriginalLdt.Value.gImagePositionFirst.X) > 2000 || Math.Abs(tmpCvol.gImagePositionFirst.Y - _cOriginalLdt.Value.gImagePositionFirst.Y) > 2000 || Math.Abs(tmpCvol.gImagePositionFirst.Z - _cOriginalLdt.Value.gImagePositionFirst.Z) > 2000) {
                    CustomMessageBox msgBox = new CustomMessageBox();
                    msgBox.ShowMessageBox(Application.Current.MainWindow, TranslationManager.Instance.TranslationProvider.Translate("FusionMaxManualOffsetKey").ToString(), TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                _fuser.UpdateFuserVoxelLdt(tmpCvol, tmpPvol);
            }

            // The stacks are rebuilt and the cells redrawn even when the geometry block was
            // skipped because a value was missing.
            UpdateRoiSceneStacks();
            foreach (var cell in ViewerLayoutMgr.DisplayedCells) {
                if (cell.PlanTypeIns == DicomPlanes.PLANE_VOL) continue;

                var sceneIndex = ViewerSceneMgr.SceneCollection.IndexOf(cell.ActiveScene);
                var outputType = LayoutInfoList[sceneIndex].Item2;

                var planeImage = _fuser.GetPlaneImageSource(cell.PlanTypeIns, outputType, _fuser.GetCurrentPlaneIndex(cell.PlanTypeIns), ERefreshType.ALL);
                //Roi Dataset
                int width = 0, height = 0; double spacing = 0;
                var pixelBytes = _fuser.GetRoiPixelBytesByPlaneIndex(cell.PlanTypeIns, outputType, _fuser.GetCurrentPlaneIndex(cell.PlanTypeIns), ref width, ref height, ref spacing);
                UpdateRoiSceneAndReattach(cell, sceneIndex, _fuser.GetCurrentPlaneIndex(cell.PlanTypeIns));
                Vector pLeftTop = new Vector(), pScale = new Vector();
                _fuser.GetRoiLeftTopOffsetScaleLdt(cell.PlanTypeIns, outputType, ref pLeftTop, ref pScale);
                SceneExtension.UpdateFusionROIDataset(cell.ActiveScene, pixelBytes, (ushort)width, (ushort)height, spacing, (ushort)(outputType == ImagingType.MR ? 1 : 0), pLeftTop, pScale);
                cell.ActiveScene.DisplayImageSource(planeImage);

                double relativeRatio = _fuser.GetRelativePositionInPlane(cell.PlanTypeIns);
                cell.ViewerControl.OnFusionViewRatioChangedCallback(1 - relativeRatio);
                ResetCenterLines(cell);
            }
        }
        public void ProcessEvents() {
            // Invoking an empty action at Background priority returns only after queued
            // higher-priority work such as rendering has run, which lets the progress bar repaint
            // inside the frame loop.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
        }
        public void ProcessHitTest(bool pVisible) {
            Application.Current.MainWindow.IsHitTestVisible = pVisible;
        }
        /// <summary>
        /// Pre-renders a full turn and then plays it back. It returns false if a spin is already
        /// running or there is no volume cell. The volume is turned 120 times by 2π / 120 (3
        /// degrees), and each rendered frame is cloned, so after 360 degrees the volume is back at
        /// its starting orientation. The main window ignores input and a progress bar is pumped
        /// meanwhile. A timer then shows one frame every 50 ms, which is 6 s per turn.
        /// </summary>
        public bool VolumeSpinStart() {
            if (_VolumeSpinTimer != null && _VolumeSpinTimer.IsEnabled) return false;

            _isSpinChecked = true;
            FusionViewerCell volumeCell = ViewerLayoutMgr.Get3DPlaneViewerCell(DicomPlanes.PLANE_VOL);
            if (volumeCell == null) {
                var custMsgBox = new CustomMessageBox();
                custMsgBox.ShowMessageBox(Application.Current.MainWindow, TranslationManager.Instance.TranslationProvider.Translate("NullCell3DKey").ToString(), TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            if (volumeCell.ActiveScene != null) {
                // The current volume window is saved for VolumeSpinStop.
                ww = volumeCell.ActiveScene.WindowWidth;
                wl = volumeCell.ActiveScene.WindowLevel;
                ProgressBarView barView = new ProgressBarView();
                barView.Owner = Application.Current.MainWindow;
                barView.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                barView.progressBar.IsIndeterminate = false;
                barView.progressBar.Maximum = 119;
                barView.Show();
                ProcessHitTest(false);
                ImageSource[] spinFrames = new ImageSource[120];

                for (long i = 0L; i < 120L; i++) {
                    // The angle is the same on every pass because each Rotate call applies an
                    // increment on top of the previous rotation.
                    var currentAngle = 2 * Math.PI / 120; //360度对应于2π
                    _image3D?.Rotate((float)(Math.Cos(currentAngle)), 0, (float)(Math.Sin(currentAngle)), 0, 0, 1, 0, 0, -1.0f * (float)(Math.Sin(currentAngle)), 0, (float)(Math.Cos(currentAngle)), 0, 0, 0, 0, 1);
                    _image3D?.Render(volumeCell);
                    spinFrames[i] = volumeCell.ActiveScene.GetSceneImage().GetUserControl().Source.Clone();
                    barView.progressBar.Value = i;
                    ProcessEvents();
                }
                ProcessHitTest(true);
                barView.Close();
                uint index = 0;
                _VolumeSpinTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(50), DispatcherPriority.Render, (s, e) => {
                    // The volume cell is looked up again on each tick, since layout changes
                    // replace the cells; ticks with no cell or no scene show nothing.
                    volumeCell = ViewerLayoutMgr.Get3DPlaneViewerCell(DicomPlanes.PLANE_VOL);
                    if (volumeCell == null) return;
                    var volumeScene = volumeCell.ActiveScene;
                    if (volumeScene == null) return;
                    volumeScene.DisplayImageSource((BitmapSource)spinFrames[index++]);
                    // The counter wraps after the last frame: 119 becomes 120, and the modulo
                    // turns it into 0.
                    index %= 120;
                }, _dispatcher);
                _VolumeSpinTimer.Start();
            }
            return true;
        }
        /// <summary>
        /// Stops playback and restores the saved window to the volume scene, then renders the live
        /// volume in place of the last shown frame; a later VolumeSpinStart builds a new timer
        /// because this one is no longer enabled.
        /// </summary>
        public void VolumeSpinStop() {
            _isSpinChecked = false;
            _VolumeSpinTimer?.Stop();
            FusionViewerCell volumeCell = ViewerLayoutMgr.Get3DPlaneViewerCell(DicomPlanes.PLANE_VOL);
            if (volumeCell != null && volumeCell.ActiveScene != null) {
                volumeCell.ActiveScene.WindowWidth = ww;
                volumeCell.ActiveScene.WindowLevel = wl;
                _image3D?.Render(volumeCell);
            }
        }
    }
}
