/*
 * Drives a 3D medical image viewer. It turns toolbar commands and check-box properties into two
 * things: a volume display type (MIP, MinIP, VRT, SSD, ESP, PVR, MPR, CPR) and a mouse interaction
 * state. Both go to the LayoutViewControl3DViewModel that the constructor creates. Mouse handlers
 * on the layout control do drag rotation, panning, zooming and window levelling, unless mask
 * drawing or an ROI tool owns the mouse; UpdateMouseEventState decides which handlers are
 * attached. MPR rectangles and CPR lines are kept in two observable lists, and the selected item
 * of each steers the layout. Save paths write the shown images as pictures, as DICOM series
 * imported through IDicomMedia, as film files or as report pictures, and window presets come from
 * IDefaultWindowRepository.
 */
using Autofac;
using Autofac.Core.Registration;
using ConsWinSubDicomDisplayUC;
using ConsWinSubFilm;
using Dicom;
using DRARONIAControlLib.DRARONIAMessageBox.Views;
using LitJson;
using Melvevan.WS.Model;
using Melvevan.WS.Model.EventBus;
using Melvevan.WS.Model.Events;
using LocalizationHelper;
using Melvevan.WS.Repository;
using Melvevan.WS.Service;
using MelveVanRenderer;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Threading;
using Media = System.Windows.Media;
using Melvevan.WS.Model.Mvvm;
using ViewerControlLayout.Events;
using ViewerControlLayout.Helper;
using DataFormats= ConsWinSubDicomDisplayUC.DataFormats;

namespace ViewerControlLayout.ViewModels
{
    /// <summary>
    /// Bindable view model behind the 3D viewer page. It owns one LayoutViewControl3DViewModel and
    /// keeps several guard flags (CanDrawMask, CanChangeInterval, CanChangeSliceNumber,
    /// _canChangeWwwl) so that setters which call one another do not loop or reapply work.
    /// </summary>
    public class ViewControl3DViewModel:BindableObject
    {
        /// <summary>
        /// 3D对象
        /// </summary>
        public LayoutViewControl3DViewModel LayoutViewModel { get; private set; }

        /// <summary>
        /// Holds the toolbar check states. The command bodies read its IsChecked flags to choose
        /// between entering a tool state and going back to Default. The display-type setters write
        /// IsCheckedDefault or IsCheckedNormal to move the toolbar selection along with the type.
        /// </summary>
        public InteractorSelectorViewModel InteractorSelectorVM { get; } = new InteractorSelectorViewModel();

        #region 命令定义
        /// <summary>
        /// Layout that the save, film, ROI and preset actions work on. Each mouse-up handled by
        /// LayoutView_MouseUp sets it, and each consumer falls back to LayoutViewModel while it is
        /// still null; Clear_CurViewControl3DVM clears only its active cell, not the reference.
        /// </summary>
        private LayoutViewControl3DViewModel _curLayoutViewModel=null;
        /// <summary>
        /// Layout control handed to the LayoutViewControl3DViewModel constructor; the mouse events
        /// are later taken from LayoutViewModel.LayoutView rather than from this field.
        /// </summary>
        public LayoutViewControl _layoutViewCtl;
        /// <summary>
        /// Dispatcher given by the owner and passed to InitializeAsync in Display; other UI work
        /// here goes through Application.Current.Dispatcher instead.
        /// </summary>
        public Dispatcher _dispatcher;
        private DelegateCommand<Object> lineCommand;
        /// <summary>
        /// 线条命令
        /// </summary>
        public DelegateCommand<Object> LineCommand
        {
            get
            {
                // The command is built on first read and cached, so every binding gets the same
                // instance. Checked, it hands AngleMeasure to the ROI layer; unchecked, MPR mouse
                // handling is turned back on and the state returns to Default. The command
                // parameter is passed on unchanged, so a non-null bound parameter sends even
                // Default to the ROI layer instead of reattaching the drag handlers (see
                // UpdateMouseEventState).
                return lineCommand ?? (this.lineCommand = new DelegateCommand<object>((obj) => {
                    if (InteractorSelectorVM.IsCheckedLine)
                        UpdateMouseEventState(obj, MouseEventState.AngleMeasure);
                    else
                    {
                        // Runs before the state change, so MPR mouse handling is already active
                        // again when Default is applied.
                        LayoutViewModel.EnableMPRMouseEvent();
                        UpdateMouseEventState(obj, MouseEventState.Default);
                    }
                }));
            }
        }

        private DelegateCommand<object> rectCommand;
        /// <summary>
        /// 矩形命令
        /// </summary>
        public DelegateCommand<Object> RectCommand
        {
            get
            {
                // Same pattern as LineCommand: the checked rectangle button selects DrawRect, and
                // unchecking restores MPR mouse handling before going back to Default.
                return rectCommand ?? (this.rectCommand = new DelegateCommand<object>((obj) =>
                {
                    if (InteractorSelectorVM.IsCheckedRect)
                        UpdateMouseEventState(obj, MouseEventState.DrawRect);
                    else
                    {
                        LayoutViewModel.EnableMPRMouseEvent();
                        UpdateMouseEventState(obj, MouseEventState.Default);
                    }
                }));
            }
        }

        private DelegateCommand<object> ellipseCommand;
        /// <summary>
        /// 椭圆命令
        /// </summary>
        public DelegateCommand<Object> EllipseCommand
        {
            get
            {
                // Checked ellipse button selects DrawCircle; unchecked follows the shared restore
                // path of the drawing tools.
                return ellipseCommand ?? (this.ellipseCommand = new DelegateCommand<object>((obj) =>
                {
                    if (InteractorSelectorVM.IsCheckedEllipse)
                        UpdateMouseEventState(obj, MouseEventState.DrawCircle);
                    else
                    {
                        LayoutViewModel.EnableMPRMouseEvent();
                        UpdateMouseEventState(obj, MouseEventState.Default);
                    }
                }));
            }
        }
        private DelegateCommand<object> angleCommand;
        /// <summary>
        /// 角度命令
        /// </summary>
        public DelegateCommand<Object> AngleCommand
        {
            get
            {
                // Checked angle button selects DrawAngle; note that the line button above uses
                // AngleMeasure, a different state.
                return angleCommand ?? (this.angleCommand = new DelegateCommand<object>((obj) =>
                {
                    if (InteractorSelectorVM.IsCheckedAngle)
                        UpdateMouseEventState(obj, MouseEventState.DrawAngle);
                    else
                    {
                        LayoutViewModel.EnableMPRMouseEvent();
                        UpdateMouseEventState(obj, MouseEventState.Default);
                    }
                }));
            }
        }

        private DelegateCommand<object> textCommand;
        /// <summary>
        /// 文本命令
        /// </summary>
        public DelegateCommand<Object> TextCommand
        {
            get
            {
                // Checked text button selects DrawText; unchecking restores MPR events and returns
                // to Default.
                return textCommand ?? (this.textCommand = new DelegateCommand<object>((obj) =>
                {
                    if (InteractorSelectorVM.IsCheckedText)
                        UpdateMouseEventState(obj, MouseEventState.DrawText);
                    else
                    {
                        LayoutViewModel.EnableMPRMouseEvent();
                        UpdateMouseEventState(obj, MouseEventState.Default);
                    }
                }));
            }
        }

        private DelegateCommand<object> polylineCommand;
        /// <summary>
        /// 多边形命令
        /// </summary>
        public DelegateCommand<Object> PolylineCommand
        {
            get
            {
                // Checked polygon button selects DrawPolygon; unchecking restores MPR events and
                // returns to Default.
                return polylineCommand ?? (this.polylineCommand = new DelegateCommand<object>((obj) =>
                {
                    if (InteractorSelectorVM.IsCheckedPolyline)
                        UpdateMouseEventState(obj, MouseEventState.DrawPolygon);
                    else
                    {
                        LayoutViewModel.EnableMPRMouseEvent();
                        UpdateMouseEventState(obj, MouseEventState.Default);
                    }
                }));
            }
        }

        private DelegateCommand<object> directionCommand;
        /// <summary>
        /// 方向命令
        /// </summary>
        public DelegateCommand<Object> DirectionCommand
        {
            get
            {
                return directionCommand ?? (this.directionCommand = new DelegateCommand<object>((obj) =>
                {
                    // The assignment flips gIsEspChecked and tests the new value. The first run
                    // sets it true and selects DefaultPVR, the next sets it false and selects
                    // Default. The flag is public, so any other writer changes which branch the
                    // next run takes. Unlike the drawing tools, this command reads no
                    // InteractorSelectorVM flag.
                    if (gIsEspChecked = !gIsEspChecked)
                    {
                        UpdateMouseEventState(obj, MouseEventState.DefaultPVR);
                    }
                    else
                    {
                        UpdateMouseEventState(obj, MouseEventState.Default);
                    }
                }));
            }
        }

        private DelegateCommand<object> normalCommand;
        /// <summary>
        /// 正常命令
        /// </summary>
        public DelegateCommand<Object> NormalCommand
        {
            get
            {
                return normalCommand ?? (this.normalCommand = new DelegateCommand<object>((obj) => 
                {
                    // Order is the reverse of the drawing tools: the Normal state is applied first
                    // and MPR mouse handling enabled afterwards. An unchecked button only returns
                    // to Default and does not re-enable MPR events.
                    if (InteractorSelectorVM.IsCheckedNormal)
                    {
                        UpdateMouseEventState(obj, MouseEventState.Normal);
                        LayoutViewModel.EnableMPRMouseEvent();
                    }
                    else
                    {
                        UpdateMouseEventState(obj, MouseEventState.Default);
                    }
                }));
            }
        }

        private DelegateCommand<object> freehandCommand;
        /// <summary>
        /// 自由绘制命令
        /// </summary>
        public DelegateCommand<Object> FreehandCommand
        {
            get
            {
                // Checked freehand button selects AreaMeasure; unchecking restores MPR events and
                // returns to Default.
                return freehandCommand ?? (this.freehandCommand = new DelegateCommand<object>((obj) =>
                {
                    if (InteractorSelectorVM.IsCheckedFreehand)
                        UpdateMouseEventState(obj, MouseEventState.AreaMeasure);
                    else
                    {
                        LayoutViewModel.EnableMPRMouseEvent();
                        UpdateMouseEventState(obj, MouseEventState.Default);
                    }
                }));
            }
        }

        private DelegateCommand<object> drawPointCommand;
        /// <summary>
        /// 标记点命令
        /// </summary>
        public DelegateCommand<Object> DrawPointCommand
        {
            get
            {
                // Checked point button selects DrawPoint; unchecking restores MPR events and
                // returns to Default.
                return drawPointCommand ?? (this.drawPointCommand = new DelegateCommand<object>((obj) =>
                {
                    if (InteractorSelectorVM.IsCheckedPoint)
                        UpdateMouseEventState(obj, MouseEventState.DrawPoint);
                    else
                    {
                        LayoutViewModel.EnableMPRMouseEvent();
                        UpdateMouseEventState(obj, MouseEventState.Default);
                    }
                }));
            }
        }

        private DelegateCommand<object> backToMouseCommand;
        /// <summary>
        /// 回到鼠标命令
        /// </summary>
        public DelegateCommand<Object> BackToMouseCommand
        {
            get
            {
                return backToMouseCommand ?? (this.backToMouseCommand = new DelegateCommand<object>((obj) =>
                {
                    // Returns to Default without reading any toolbar flag or touching MPR mouse
                    // handling; with a null parameter this reattaches the drag handlers.
                    UpdateMouseEventState(obj, MouseEventState.Default);
                }));
            }
        }

        private DelegateCommand<object> zoomCommand;
        /// <summary>
        /// 放大命令
        /// </summary>
        public DelegateCommand<Object> ZoomCommand
        {
            get
            {
                return zoomCommand ?? (this.zoomCommand = new DelegateCommand<object>((obj) =>
                {
                    // Only the checked case acts; unchecking the zoom button leaves whatever state
                    // is current in place.
                    if (InteractorSelectorVM.IsCheckedZoom)
                        UpdateMouseEventState(obj, MouseEventState.Zoom);
                }));
            }
        }

        private DelegateCommand<object> panCommand;
        /// <summary>
        /// 拖动命令
        /// </summary>
        public DelegateCommand<Object> PanCommand
        {
            get
            {
                // Checked pan button selects Move; as with zoom, unchecking changes nothing.
                return panCommand ?? (this.panCommand = new DelegateCommand<object>((obj) => 
                {
                    if (InteractorSelectorVM.IsCheckedPan)
                        UpdateMouseEventState(obj, MouseEventState.Move);
                }));
            }
        }

        private DelegateCommand<object> wwAndwlCommand;
        /// <summary>
        /// 调节窗宽窗位命令
        /// </summary>
        public DelegateCommand<Object> WWAndWLCommand
        {
            get
            {
                // Checked window button selects WWWL; unchecking changes nothing.
                return wwAndwlCommand ?? (this.wwAndwlCommand = new DelegateCommand<object>((obj) => 
                {
                    if (InteractorSelectorVM.IsCheckedWWWL)
                        UpdateMouseEventState(obj, MouseEventState.WWWL);
                }));
            }
        }

        private DelegateCommand<object> linkageCommand;
        /// <summary>
        /// linkage命令
        /// </summary>
        public DelegateCommand<Object> LinkageCommand
        {
            get
            {
                return linkageCommand ?? (this.linkageCommand = new DelegateCommand<object>((obj) =>
                {
                    // Toggles linkage on the layout; it does not read any toolbar flag, so the
                    // displayed check state depends on the binding alone.
                    LayoutViewModel.IsLinkage = !LayoutViewModel.IsLinkage;
                }));
            }
        }
        private DelegateCommand<Object> rotateCommand;
        /// <summary>
        /// 模型旋转命令
        /// </summary>
        public DelegateCommand<Object> RoateCommand
        {
            get
            {
                // Checked rotate button selects Rotate; unchecking changes nothing. The property
                // name is spelled RoateCommand, and bindings must use that spelling.
                return rotateCommand ?? (this.rotateCommand = new DelegateCommand<Object>((obj) =>
                {
                    if (InteractorSelectorVM.IsCheckedRotate)
                        UpdateMouseEventState(obj, MouseEventState.Rotate);
                }));
            }
        }

        private DelegateCommand saveImageCommand;
        /// <summary>
        /// 保存图像命令
        /// </summary>
        public DelegateCommand SaveImageCommand
        {
            get
            {
                // Wraps SaveImage with no CanExecute, so the command is always enabled.
                return saveImageCommand ?? (this.saveImageCommand =
                    new DelegateCommand(SaveImage));
            }
        }

        private DelegateCommand saveDicomCommand;
        /// <summary>
        /// 保存Dicom命令
        /// </summary>
        public DelegateCommand SaveDicomCommand
        {
            get
            {
                // Wraps SaveDicom, which shows the batch dialog and writes a DICOM series for the
                // current view.
                return saveDicomCommand ?? (this.saveDicomCommand =
                    new DelegateCommand(SaveDicom));
            }
        }

        private DelegateCommand showHideControlLineCommand;
        /// <summary>
        /// 显示／隐藏中心线命令
        /// </summary>
        public DelegateCommand ShowHideControlLineCommand
        {
            get
            {
                // Toggles the centre lines through the layout; the command holds no state of its
                // own.
                return showHideControlLineCommand ?? (this.showHideControlLineCommand =
                    new DelegateCommand(HideOrShowControlLine));
            }
        }

        private DelegateCommand showHideCornerInfoCommand;
        /// <summary>
        /// 显示／隐藏四个角上的信息命令
        /// </summary>
        public DelegateCommand ShowHideCornerInfoCommand
        {
            get
            {
                // Corner info and side scale share one layout call and differ only in the
                // ClickEventState flag they pass.
                return showHideCornerInfoCommand ?? (this.showHideCornerInfoCommand =
                    new DelegateCommand(HideOrShowCornerInfo));
            }
        }
        private DelegateCommand showHideSideScaleCommand;
        /// <summary>
        /// 显示／隐藏四边标尺命令
        /// </summary>
        public DelegateCommand ShowHideSideScaleCommand
        {
            get
            {
                // Cached like the other commands; runs HideOrShowSideScale.
                return showHideSideScaleCommand ?? (this.showHideSideScaleCommand =
                    new DelegateCommand(HideOrShowSideScale));
            }
        }

        private DelegateCommand showDefaultOrientationCommand;
        public DelegateCommand ShowDefaultOrientationCommand
        {
            get
            {
                // Resets the orientation and also selects the first window preset (see
                // ShowDefaultOrientation).
                return showDefaultOrientationCommand ?? (this.showDefaultOrientationCommand =
                    new DelegateCommand(ShowDefaultOrientation));
            }
        }

        private DelegateCommand _scenesSaveCommand = null;
        public ICommand TemparySaveFilesCommand
        {
            // Expression-bodied getter with the same cache-on-first-read behaviour as the commands
            // above.
            get => _scenesSaveCommand ?? (_scenesSaveCommand = new DelegateCommand(SaveFiles4Report));
        }

        private DelegateCommand repealDrawMaskCommand;
        public DelegateCommand RepealDrawMaskCommand
        {
            get
            {
                // Asks the layout to undo the last mask stroke.
                return repealDrawMaskCommand ?? (this.repealDrawMaskCommand =
                    new DelegateCommand(RepealDrawMask));
            }
        }

        private DelegateCommand repealAllDrawMaskCommand;
        public DelegateCommand RepealAllDrawMaskCommand
        {
            get
            {
                // Asks the layout to undo every mask stroke.
                return repealAllDrawMaskCommand ?? (this.repealAllDrawMaskCommand =
                    new DelegateCommand(RepealAllDrawMask));
            }
        }

        private DelegateCommand internaAreaCuttingCommand;
        public DelegateCommand InternaAreaCuttingCommand
        {
            get
            {
                // Turns on inside cutting and checks its box (see InternaAreaCuttingMask).
                return internaAreaCuttingCommand ?? (this.internaAreaCuttingCommand =
                    new DelegateCommand(InternaAreaCuttingMask));
            }
        }

        private DelegateCommand externalAreaCuttingCommand;
        public DelegateCommand ExternalAreaCuttingCommand
        {
            get
            {
                // Turns on outside cutting and checks its box (see ExternalAreaCuttingMask).
                return externalAreaCuttingCommand ?? (this.externalAreaCuttingCommand =
                    new DelegateCommand(ExternalAreaCuttingMask));
            }
        }

        private DelegateCommand drawInternaAreaMaskCommand;
        public DelegateCommand DrawInternaAreaMaskCommand
        {
            get
            {
                // Starts inside mask drawing without checking the cutting box.
                return drawInternaAreaMaskCommand ?? (this.drawInternaAreaMaskCommand =
                    new DelegateCommand(DrawInternaAreaMask));
            }
        }

        private DelegateCommand drawExternalAreaMaskCommand;
        public DelegateCommand DrawExternalAreaMaskCommand
        {
            get
            {
                // Starts outside mask drawing without checking the cutting box.
                return drawExternalAreaMaskCommand ?? (this.drawExternalAreaMaskCommand =
                    new DelegateCommand(DrawExternalAreaMask));
            }
        }

        public ICommand ClearAllROIsCommand
        {
            // A new command object is built on every read, unlike the cached commands above, so a
            // binding that compares instances sees a different one each time.
            get { return new DelegateCommand(RemoveAllROIs); }
        }

        void RemoveAllROIs()
        {
              // Before any mouse-up, this field is null, and the main layout is used.
              if (_curLayoutViewModel == null)
              {
                  _curLayoutViewModel = LayoutViewModel;
              }
              // DeleteRoi is sent to every series of that layout, not only to the active one.
              _curLayoutViewModel.UpdateClickEventForAllSeries(ClickEventState.DeleteRoi);
        }

        public ICommand ShowHideROIsCommand
        {
            // Built anew on each read, like ClearAllROIsCommand.
            get { return new DelegateCommand(HideOrShowROI); }
        }

        void HideOrShowROI()
        {
            if (_curLayoutViewModel == null)
            {
                _curLayoutViewModel = LayoutViewModel;
            }
            // HideRoi is sent to every series of the chosen layout, with the same fallback to
            // LayoutViewModel as RemoveAllROIs.
            _curLayoutViewModel.UpdateClickEventForAllSeries(ClickEventState.HideRoi);
        }

        #endregion

        #region 底部命令
        private bool _isCheckedMip = false;
        /// <summary>
        /// MIP显示
        /// </summary>
        public bool IsCheckedMip
        {
            get
            {
                return _isCheckedMip;
            }
            set
            {
                // Checking selects the default tool, clears the batch plane and switches the
                // volume type; unchecking only stores the flag. Both paths then hide ScrMPR on the
                // first displayed cell and, if CPR or MPR is still checked, put the Normal tool
                // back.
                if (value)
                {
                    InteractorSelectorVM.IsCheckedDefault = true;
                    // Clearing the plane sets IsBatch false. The BatchPlane setter forces MPR only
                    // for a non-NONE plane, so this step does not undo the type set next.
                    BatchPlane = DicomPlanes.NONE;
                    SelectedVolume3DType = Volume3DType.MIP;
                }
                _isCheckedMip = value;
                RaisePropertyChanged("IsCheckedMip");
                // The first displayed cell is treated as the volume cell. The null check covers an
                // empty slot; an empty list makes the indexer throw.
                var volumeCell = LayoutViewModel.ViewerLayoutMgr.DisplayedCells[0];
                if (volumeCell != null)
                {
                    ViewerControl viewer = volumeCell.GetViewer();
                    viewer.ScrMPR.Visibility = Visibility.Collapsed;
                }
                // CPR and MPR keep the Normal tool even after another type is shown, so the tool
                // state is reset to Normal whenever either is still checked.
                if(IsCheckedCPR||IsCheckedMPR)
                {
                    InteractorSelectorVM.IsCheckedNormal = true;
                    UpdateMouseEventState(null, MouseEventState.Normal);
                }
            }
        }

        private bool _isCheckedMMIP = false;
        /// <summary>
        /// MinIP显示
        /// </summary>
        public bool IsCheckedMMip
        {
            get
            {
                return _isCheckedMMIP;
            }
            set
            {
                // Same steps as IsCheckedMip, with MinIP as the volume type.
                if (value)
                {
                    InteractorSelectorVM.IsCheckedDefault = true;
                    BatchPlane = DicomPlanes.NONE;
                    SelectedVolume3DType = Volume3DType.MinIP;
                }
                _isCheckedMMIP = value;
                RaisePropertyChanged("IsCheckedMMip");
                var volumeCell = LayoutViewModel.ViewerLayoutMgr.DisplayedCells[0];
                if (volumeCell != null)
                {
                    ViewerControl viewer = volumeCell.GetViewer();
                    viewer.ScrMPR.Visibility = Visibility.Collapsed;
                }
                if (IsCheckedCPR || IsCheckedMPR)
                {
                    InteractorSelectorVM.IsCheckedNormal = true;
                    UpdateMouseEventState(null, MouseEventState.Normal);
                }
            }
        }

        private bool _isCheckedVRT = false;
        /// <summary>
        /// VRT显示
        /// </summary>
        public bool IsCheckedVRT
        {
            get
            {
                return _isCheckedVRT;
            }
            set
            {
                if (value)
                {
                    InteractorSelectorVM.IsCheckedDefault = true;
                    BatchPlane = DicomPlanes.NONE;
                    SelectedVolume3DType = Volume3DType.VRT;

                    // The light is switched on after the type change because the
                    // SelectedVolume3DType setter turns it off for any type but None; in the other
                    // order VRT would be left unlit.
                    if (!this.TurnLightOn) 
                        this.TurnLightOn = true;

                    // Ending a cutting mode goes through that property's setter, which also clears
                    // CanDrawMask.
                    if (IsExternalAreaCutting) 
                        IsExternalAreaCutting = false;

                    if (IsInternaAreaCutting) 
                        IsInternaAreaCutting = false;
                }
                else
                {
                    // Unchecking VRT ends mask drawing and the light. Restore runs only while VRT
                    // is still the current type; if another type has already been set, it is
                    // skipped.
                    CanDrawMask = false;
                    if (this.TurnLightOn)
                        this.TurnLightOn = false;
                    if (SelectedVolume3DType==Volume3DType.VRT)
                        LayoutViewModel.Restore();
                }

                _isCheckedVRT = value;
                RaisePropertyChanged("IsCheckedVRT");
                // IsCheckedVRTorPVR is computed, so its change is raised here and in IsCheckedPVR
                // whenever either of its inputs changes.
                RaisePropertyChanged("IsCheckedVRTorPVR");
                var volumeCell = LayoutViewModel.ViewerLayoutMgr.DisplayedCells[0];
                if (volumeCell != null)
                {
                    ViewerControl viewer = volumeCell.GetViewer();
                    viewer.ScrMPR.Visibility = Visibility.Collapsed;
                }
                if (IsCheckedCPR || IsCheckedMPR)
                {
                    InteractorSelectorVM.IsCheckedNormal = true;
                    UpdateMouseEventState(null, MouseEventState.Normal);
                }
            }
        }

        private bool _isCheckedCPR = false;
        /// <summary>
        /// CPR显示
        /// </summary>
        public bool IsCheckedCPR
        {
            get
            {
                return _isCheckedCPR;
            }
            set
            {
                if (value)
                {
                    // CPR selects the Normal tool and sets the selector's CurrentInteractor to
                    // Default, hides ScrMPR, and resets slice thickness and slice mode for the
                    // curved reformat.
                    this.InteractorSelectorVM.IsCheckedNormal = true;
                    BatchPlane = DicomPlanes.NONE;
                    SelectedVolume3DType = Volume3DType.CPR;
                    InteractorSelectorVM.CurrentInteractor = MouseEventState.Default;
                    var volumeCell = LayoutViewModel.ViewerLayoutMgr.DisplayedCells[0];
                    if (volumeCell != null)
                    {
                        ViewerControl viewer = volumeCell.GetViewer();
                        viewer.ScrMPR.Visibility = Visibility.Collapsed;
                    }
                    LayoutViewModel.ResetCPRSliceThickness();
                    LayoutViewModel.ResetSliceMode();

                    // The first existing line, if any, is reselected; the SelectedCPRMain setter
                    // then re-activates its plane's cell and draws it again.
                    if (_listCPRMain.Count > 0)
                    {
                        SelectedCPRMain = _listCPRMain[0];
                    }
                }
                else
                {
                    // Unchecking CPR keeps the Normal tool when MPR is still checked, otherwise it
                    // returns to Default with the drag handlers reattached.
                    if(IsCheckedMPR)
                    {
                        InteractorSelectorVM.IsCheckedNormal = true;
                        UpdateMouseEventState(null, MouseEventState.Normal);
                    }
                    else
                    {
                        UpdateMouseEventState(null, MouseEventState.Default);
                    }
                }
                _isCheckedCPR = value;
                RaisePropertyChanged("IsCheckedCPR");
            }
        }

        private bool _isCheckedSSD = false;
        /// <summary>
        /// SSD显示
        /// </summary>
        public bool IsCheckedSSD
        {
            get
            {
                return _isCheckedSSD;
            }
            set
            {
                if (value)
                {
                    // Same steps as IsCheckedMip, with SSD as the volume type.
                    InteractorSelectorVM.IsCheckedDefault = true;
                    BatchPlane = DicomPlanes.NONE;
                    SelectedVolume3DType = Volume3DType.SSD;
                }
                _isCheckedSSD = value;
                RaisePropertyChanged("IsCheckedSSD");
                var volumeCell = LayoutViewModel.ViewerLayoutMgr.DisplayedCells[0];
                if (volumeCell != null)
                {
                    ViewerControl viewer = volumeCell.GetViewer();
                    viewer.ScrMPR.Visibility = Visibility.Collapsed;
                }
                if (IsCheckedCPR || IsCheckedMPR)
                {
                    InteractorSelectorVM.IsCheckedNormal = true;
                    UpdateMouseEventState(null, MouseEventState.Normal);
                }
            }
        }

        private bool _isCheckedESP = false;
        /// <summary>
        /// ESP显示
        /// </summary>
        public bool IsCheckedESP
        {
            get
            {
                return _isCheckedESP;
            }
            set
            {
                if (value)
                {
                    // Same steps as IsCheckedMip, with ESP as the volume type.
                    InteractorSelectorVM.IsCheckedDefault = true;
                    BatchPlane = DicomPlanes.NONE;
                    SelectedVolume3DType = Volume3DType.ESP;
                }
                _isCheckedESP = value;
                RaisePropertyChanged("IsCheckedESP");
                var volumeCell = LayoutViewModel.ViewerLayoutMgr.DisplayedCells[0];
                if (volumeCell != null)
                {
                    ViewerControl viewer = volumeCell.GetViewer();
                    viewer.ScrMPR.Visibility = Visibility.Collapsed;
                }
                if (IsCheckedCPR || IsCheckedMPR)
                {
                    InteractorSelectorVM.IsCheckedNormal = true;
                    UpdateMouseEventState(null, MouseEventState.Normal);
                }
            }
        }

        private bool _isCheckedMPR = false;
        /// <summary>
        /// Toggled by DirectionCommand; its value there decides between DefaultPVR and Default on
        /// each run.
        /// </summary>
        public bool gIsEspChecked = false;
        /// <summary>
        /// MPR显示
        /// </summary>
        public bool IsCheckedMPR
        {
            get
            {
                return _isCheckedMPR;
            }
            set
            {
                if (value)
                {
                    // The slice thickness held here is pushed to the layout on every switch to
                    // MPR, so a value chosen while another type was shown applies now.
                    this.InteractorSelectorVM.IsCheckedNormal = true;
                    BatchPlane = DicomPlanes.NONE;
                    SelectedVolume3DType = Volume3DType.MPR;
                    LayoutViewModel.SetMPRSliceThickness(SliceThickness);
                    LayoutViewModel.ResetSliceMode();

                    // With rectangles already drawn, the first one's plane becomes the batch plane
                    // and that rectangle is reselected. With none, MPR() tries to draw a new
                    // rectangle on the active cell.
                    if (ListMPRMain.Count > 0)
                    {
                        BatchPlane = ListMPRMain[0].PlanTypeIns;
                        SelectedMPRMain = ListMPRMain[0];
                    }
                    else
                    {
                        MPR();
                    }
                }
                else
                {
                    // Unchecking MPR keeps the Normal tool when CPR is still checked, otherwise it
                    // returns to Default.
                    if(IsCheckedCPR)
                    {
                        InteractorSelectorVM.IsCheckedNormal = true;
                        UpdateMouseEventState(null, MouseEventState.Normal);
                    }
                    else
                    {
                        UpdateMouseEventState(null, MouseEventState.Default);
                    }
                }

                _isCheckedMPR = value;
                RaisePropertyChanged("IsCheckedMPR");
            }
        }

        private bool _isCheckedPVR = false;
        /// <summary>
        /// PVR显示
        /// </summary>
        public bool IsCheckedPVR
        {
            get
            {
                return _isCheckedPVR;
            }
            set
            {
                // Unlike the other display types, the default tool is selected on both checking
                // and unchecking.
                InteractorSelectorVM.IsCheckedDefault = true;
                if (value)
                {
                    BatchPlane = DicomPlanes.NONE;
                    SelectedVolume3DType = Volume3DType.PVR;
                }
                _isCheckedPVR = value;
                RaisePropertyChanged("IsCheckedPVR");
                RaisePropertyChanged("IsCheckedVRTorPVR");
                var volumeCell = LayoutViewModel.ViewerLayoutMgr.DisplayedCells[0];
                if (volumeCell != null)
                {
                    ViewerControl viewer = volumeCell.GetViewer();
                    viewer.ScrMPR.Visibility = Visibility.Collapsed;
                }
                if (IsCheckedCPR || IsCheckedMPR)
                {
                    InteractorSelectorVM.IsCheckedNormal = true;
                    UpdateMouseEventState(null, MouseEventState.Normal);
                }
            }
        }

        public bool IsCheckedVRTorPVR
        {
            get
            {
                // True while either VRT or PVR is checked; bindings are told of changes from both
                // setters.
                return _isCheckedVRT || _isCheckedPVR;
            }
        }

        #region 抠图意图哦呀扽
        private bool _isInternaAreaCutting = false;
        public bool IsInternaAreaCutting
        {
            get
            {
                return _isInternaAreaCutting;
            }
            set
            {
                // Checking tells the layout to cut inside the mask and enables drawing. Unchecking
                // only disables drawing and leaves the layout's inside/outside flag as it was.
                if (value)
                {
                    this.LayoutViewModel.SetInternaAreaCuttingFlag(true);
                    this.CanDrawMask = true;
                }
                else
                {
                    this.CanDrawMask = false;
                }
                _isInternaAreaCutting = value;
                RaisePropertyChanged("IsInternaAreaCutting");
            }
        }

        private bool _isExternalAreaCutting = false;
        public bool IsExternalAreaCutting
        {
            get
            {
                return _isExternalAreaCutting;
            }
            set
            {
                // Passing false to SetInternaAreaCuttingFlag selects outside cutting; the rest
                // mirrors IsInternaAreaCutting.
                if (value)
                {
                    this.LayoutViewModel.SetInternaAreaCuttingFlag(false);
                    this.CanDrawMask = true;
                }
                else
                {
                    CanDrawMask = false;
                }
                _isExternalAreaCutting = value;
                RaisePropertyChanged("IsExternalAreaCutting");
            }
        }
        #endregion

        private bool _isSaveChecked = false;
        public bool IsSaveChecked
        {
            get
            {
                return _isSaveChecked;
            }
            set
            {
                 // No change is raised for this flag. Its value is passed to SaveMPRImage and
                 // SaveCPRImage on the layout when a batch save starts.
                 _isSaveChecked= value;
               
            }
        }

        private bool _canLoadView = false;
        public bool CanLoadView
        {
            get
            {
                return _canLoadView;
            }
            set
            {
                // SetProperty stores the value and notifies bindings; nothing else reacts to it
                // here.
                SetProperty(ref _canLoadView, value, "CanLoadView");
            }
        }

        private Volume3DType selectedVolume3DType = Volume3DType.None;
        /// <summary>
        /// 选中的3d体类型
        /// </summary>
        public Volume3DType SelectedVolume3DType
        {
            get
            {
                return selectedVolume3DType;
            }
            set
            {
                // Any real type ends mask drawing and switches the light off before the switch;
                // setting None leaves both as they are.
                if (value != Volume3DType.None)
                {
                    if (this.CanDrawMask)
                        this.CanDrawMask = false;

                    if(this.TurnLightOn)
                        this.TurnLightOn = false;
                }

                // ChangeVolumeType gets the old and the new type and runs only on a real change.
                // Setting the same type again still runs the clean-up below.
                if (selectedVolume3DType != value)
                {
                    LayoutViewModel.ChangeVolumeType(selectedVolume3DType, value);
                    selectedVolume3DType = value;
                }

                // For any type but None, CanDrawMask is already false here, so VRT is always
                // entered with drawing off.
                if (selectedVolume3DType == Volume3DType.VRT)
                    LayoutViewModel.CanDrawMask(CanDrawMask);

                #region 切换3D体类型时移除所有cpr线
                // For each planar cell, 99999 is passed to ShowCertainRectangle and
                // ShowCertainCPRLine. A cell whose ActiveScene is null ends the setter at that
                // point, and the direction, orientation and label updates below are then skipped.
                foreach (ViewerCell curCell in LayoutViewModel.ViewerLayoutMgr.DisplayedCells)
                {
                    if (curCell.ActiveScene == null) return;
                    if (curCell.PlanTypeIns != DicomPlanes.NONE)
                    {
                        curCell.ActiveScene.GetSceneImage().ShowCertainRectangle(99999);
                        curCell.ActiveScene.GetSceneImage().ShowCertainCPRLine(99999);
                    }
                }
                #endregion

                // Direction, orientation, thickness label and slice-mode label are refreshed for
                // the new type after the cells are cleared.
                LayoutViewModel.RemoveDirection();

                LayoutViewModel.ShowOrHideOrientation();

                LayoutViewModel.ShowOrHideSliceThicknessLabel();
                LayoutViewModel.ShowOrHideSliceModeLabel();
            }
        }

        bool _roiShow = false;
        /// <summary>
        /// ROI是否显示
        /// </summary>
        public bool RoiShow
        {
            get
            {
                return _roiShow;
            }
            set
            {
                // Only stored and announced; ResetButtonSelectState sets it back to false.
                SetProperty(ref _roiShow, value, "RoiShow");
            }
        }

        bool _turnLightOn = false;
        /// <summary>
        /// 灯泡是否打开
        /// </summary>
        public bool TurnLightOn
        {
            get
            {
                return _turnLightOn;
            }
            set
            {
                // SetProperty stores the value and notifies bindings, but the layout is told and
                // the volume re-rendered on every set, even when the value did not change.
                SetProperty(ref _turnLightOn, value, "TurnLightOn");
                LayoutViewModel.TurnLightOn(_turnLightOn);
                LayoutViewModel.RefreshVolume();
            }
        }

        bool _canDrawMask = false;
        public bool CanDrawMask
        {
            get
            {
                return _canDrawMask;
            }
            set
            {
                // Turning drawing on first calls UpdateMouseEventState(null, Default). That call
                // sets CanDrawMask to false, which sends false to the layout, and reattaches the
                // drag handlers; only then is true stored and sent. While true, the three drag
                // handlers return at once and leave the mouse to mask drawing.
                if (value)
                {
                    UpdateMouseEventState(null, MouseEventState.Default);
                }
                SetProperty(ref _canDrawMask, value, "CanDrawMask");
                LayoutViewModel.CanDrawMask(_canDrawMask);
            }
        }

        private void MakeDrawMaskDisable()
        {
            // Subscribed to the layout's EventUpdateMaskState in the constructor, so the layout
            // can switch drawing off from its side.
            CanDrawMask = false;
        }

        private void DrawInternaAreaMask()
        {
            // Sets the cutting side and enables drawing without touching IsInternaAreaCutting, so
            // the check box does not change; InternaAreaCuttingMask is the variant that also
            // checks it.
            this.LayoutViewModel.SetInternaAreaCuttingFlag(true);
            this.CanDrawMask = true;
        }

        private void DrawExternalAreaMask()
        {
            // Outside counterpart of DrawInternaAreaMask; the check box does not change either.
            this.LayoutViewModel.SetInternaAreaCuttingFlag(false);
            this.CanDrawMask = true;
        }
        
        private void RepealDrawMask()
        {
            // Forwards to the layout; the mask and its undo history live there.
            LayoutViewModel.RepealMask();
        }

        private void RepealAllDrawMask()
        {
            // Forwards to the layout, which drops every drawn stroke.
            LayoutViewModel.RepealAllMask();
        }

        private void InternaAreaCuttingMask()
        {
            // Checks the box first; its setter already sets the inside flag and enables drawing,
            // and the next two calls send the same values again.
            this.IsInternaAreaCutting = true;
            this.LayoutViewModel.SetInternaAreaCuttingFlag(true);
            this.CanDrawMask = true;
        }

        private void ExternalAreaCuttingMask()
        {
            // Outside counterpart of InternaAreaCuttingMask.
            this.IsExternalAreaCutting = true;
            this.LayoutViewModel.SetInternaAreaCuttingFlag(false);
            this.CanDrawMask = true;
        }

        public void Clear_CurViewControl3DVM()
        {
            // When no mouse-up has happened yet there is no chosen layout and nothing to clear;
            // the reference itself is kept.
            if (_curLayoutViewModel == null) return;
            _curLayoutViewModel.ActiveViewerCell = null;
        }

        #endregion

        #region 私有变量
        /// <summary>
        /// Last pointer position in layout coordinates. It is set on mouse-down and advanced after
        /// each handled move, so each move applies only the change since the previous one.
        /// </summary>
        Point hitPoint = new Point(0, 0);
        /// <summary>
        /// True between a mouse-down and a mouse-up handled here; the drag code in
        /// LayoutView_MouseMove runs only while it is set.
        /// </summary>
        bool hitDown = false;
        /// <summary>
        /// Spacing between MPR slices, starting at 5; kept in step with the slice count through the
        /// guards below.
        /// </summary>
        float _interval = 5f;
        /// <summary>
        /// Guards for the SliceNumber and Interval setters, which set each other. Each setter
        /// closes its own guard before touching the other one, so one user change updates both
        /// values once instead of looping.
        /// </summary>
        bool CanChangeSliceNumber = true;
        bool CanChangeInterval = true;
        /// <summary>
        /// Tool state chosen by UpdateMouseEventState; the move and right-button handlers switch on
        /// it.
        /// </summary>
        private MouseEventState _mouseEventState = MouseEventState.Default;
        //显示信息
        private IDefaultWindowRepository _defaultWindowRepository;
        /// <summary>
        /// Cached presets. Null means LoadWindows fetches them again through SaveDefaultWWWL.
        /// </summary>
        private IEnumerable<WWWLModel> m_WWWLModelList = null;
        /// <summary>
        /// Width and level written into the first preset by SaveDefaultWWWL; NaN until a caller
        /// sets them.
        /// </summary>
        public double m_dDefaultWW = double.NaN;
        public double m_dDefaultWL = double.NaN;

        /// <summary>
        /// MPR矩形编号
        /// </summary>
        public int gMPRRectangleNumber = 0;

        /// <summary>
        /// CPR线编号
        /// </summary>
        public int gCPRLineNumber = 0;

        /// <summary>
        /// Backing field of IsBatch, set by the BatchPlane setter.
        /// </summary>
        private bool _isBatch = true;
        /// <summary>
        /// Next series number offered by the batch dialogs, starting at 60001. Each dialog takes
        /// the value and increments it; a confirmed save sets it to one past the number the user
        /// kept.
        /// </summary>
        public int gBSSeriseNumber = 60001;
        private ObservableCollection<CPRLineListInfo> _listCPRMain = new ObservableCollection<CPRLineListInfo>();
        private ObservableCollection<MPRRectangleListInfo> _listMPRMain = new ObservableCollection<MPRRectangleListInfo>();
        private MPRRectangleListInfo _selectedMPRMain = new MPRRectangleListInfo();
        private CPRLineListInfo _selectedCPRMain = new CPRLineListInfo();
        /// <summary>
        /// Starts as the identity. Each rotation step overwrites it with that step's matrix, whose
        /// 3x3 part goes to Image3D.Rotate.
        /// </summary>
        Matrix3D renderModelRotate = new Matrix3D(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
        
        /// <summary>
        /// Slice count shown to the user, starting at 20; changed through SliceNumber.
        /// </summary>
        private int _sliceNumber = 20;//slicenumber变化
        /// <summary>
        /// Slice thickness, starting at 0.5; the SliceThickness setter stores what the layout
        /// returns.
        /// </summary>
        private float _sliceThickness = 0.5f;//切片厚度变化
        private WWWLModel selectWWWL = new WWWLModel();
        /// <summary>
        /// Presets shown in the list; LoadWindows refills it from m_WWWLModelList.
        /// </summary>
        public ObservableCollection<WWWLModel> WWWLSource3 { get; } = new ObservableCollection<WWWLModel>();
        /// <summary>
        /// False while the preset editor is open, so the reload that follows it does not reapply a
        /// preset (see ApplyPreset).
        /// </summary>
        private bool _canChangeWwwl = true;
        //异步命令需要的变量
        private IContainer _container = null;
        /// <summary>
        /// Plane used by the MPR batch save; its setter also drives IsBatch and the volume type.
        /// </summary>
        private MelveVanRenderer.DicomPlanes _batchPlane = new MelveVanRenderer.DicomPlanes();
        private IReportTemp _reportTemp;
        /// <summary>
        /// Set by SavePictureOf and reset to null when that fails; SaveFiles4Report checks it to
        /// decide whether to go on.
        /// </summary>
        private IPatientUID _patientInfo;

        #endregion

        #region 底部命令
        public float Interval
        {
            get { return _interval; }
            set
            {
                // Ignored while the guard is closed or when the value is below 0.1. An accepted
                // value closes this guard before the slice count is recomputed, so the SliceNumber
                // setter it calls cannot set Interval again.
                if (this.CanChangeInterval)
                {
                    if (value >= 0.1)
                    {
                        _interval = value;
                        // For example 1.234 is stored as 1.23, while the layout below receives the
                        // unrounded 1.234.
                        _interval = (float)Math.Round(_interval, 2);
                        this.CanChangeInterval = false;
                        RaisePropertyChanged("Interval");
                        this.LayoutViewModel.Interval = value;
                        // This assignment enters the SliceNumber setter; the slice guard is
                        // reopened afterwards whatever that setter did.
                        SliceNumber = this.LayoutViewModel.UpdateMPRSliceNumber(value);
                        this.CanChangeSliceNumber = true;
                    }
                }
            }
        }

        private bool CanFilmingImage()
        {
            // Always true, so the filming command is never disabled.
            return true;
        }

        public DelegateCommand FilmingImageCommand
        {
            get
            {
                // Built on each read, with CanFilmingImage as its CanExecute.
                return new DelegateCommand(FilmingImages, CanFilmingImage);
            }
        }

        private void FilmingImages()
        {
            #region 创建力图需要的数据

            // Writes the chosen scenes as DICOM files into the film temp folder, records their
            // names in DataToFilmingEvent3D.FilesList, then publishes the scenes and switches to
            // the film module.
            List<Scene> scenes = new List<Scene>();
            var filmTempFolder = DataToFilmingEvent3D.ToFilmTempFolder;
            if(DataToFilmingEvent3D.FilesList!=null&&DataToFilmingEvent3D.FilesList.Count()>0)
            {
                // Names from an earlier run are dropped, so the film module sees only this run's
                // files.
                DataToFilmingEvent3D.FilesList.Clear();
            }
            if (!Directory.Exists(filmTempFolder))
            {
                Directory.CreateDirectory(filmTempFolder);
            }
            // Before any mouse-up the main layout is used, as SaveImage does.
            if (_curLayoutViewModel == null)
            {
                _curLayoutViewModel = LayoutViewModel;
            }
            // The condition holds when the type is None, MIP, MinIP or SSD. For these, the layout
            // re-renders and updates its dataset on the UI thread before the copies are taken.
            if (!(_curLayoutViewModel.VolumeType != Volume3DType.None
                && _curLayoutViewModel.VolumeType != Volume3DType.MIP
                && _curLayoutViewModel.VolumeType != Volume3DType.MinIP)
                || _curLayoutViewModel.VolumeType==Volume3DType.SSD)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _curLayoutViewModel.RefreshVolume();
                    _curLayoutViewModel.UpdateDataSet();
                });
            }
            // With no selected index every scene of the main layout is filmed, otherwise only its
            // current active scene. Scenes always come from LayoutViewModel, even when the refresh
            // above went to another layout.
            if (this.LayoutViewModel.SelectedIndex.Count == 0)
            {
                foreach (var curScene in LayoutViewModel.ViewerSceneMgr.SceneCollection)
                    {
                        scenes.Add(curScene);
                        DicomDataset dataset = curScene.SceneObjList.OfType<SceneImg>().FirstOrDefault().GetCopyDataset();
                        // The intercept is reset on the copied dataset only; the scene keeps its
                        // own data.
                        dataset.AddOrUpdate(DicomTag.RescaleIntercept, "0");
                        DicomFile dicomFile = new DicomFile(dataset);
                        // The scene's number keeps names made within one millisecond apart.
                        var fileName = DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + scenes.Count;
                        DataToFilmingEvent3D.FilesList.Add(fileName);
                        // Folder and name are joined without a separator, so ToFilmTempFolder is
                        // expected to end with one.
                        dicomFile.Save(filmTempFolder + fileName);
                    }
            }
            else
            {
                scenes.Add(this.LayoutViewModel.CurrentActiveScene);
                DicomDataset dataset = this.LayoutViewModel.CurrentActiveScene.SceneObjList.OfType<SceneImg>().FirstOrDefault().GetCopyDataset();
                dataset.AddOrUpdate(DicomTag.RescaleIntercept, "0");
                DicomFile dicomFile = new DicomFile(dataset);
                // A single file gets the bare timestamp with no scene suffix.
                var fileName = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                DataToFilmingEvent3D.FilesList.Add(fileName);
                dicomFile.Save(filmTempFolder + fileName);
            }
            #endregion

            //发布打印事件
            InMemoryEventBus.Publish(new DataToFilmingEvent3D(scenes));
            // The film data are published before the module switch, so the film module can find
            // them when it opens.
            InMemoryEventBus.Publish(new SwitchModuleEvent(WS_Modules.FILM));
        }

        public DelegateCommand MPRDeleteCommand
        {
            // Built on each read; deletes the selected MPR rectangle.
            get { return new DelegateCommand(MPRMainDelete); }
        }

        private void MPRMainDelete()
        {
            // Removes the selected rectangle from the layout first, then its list entry, matched
            // by RectangleNumber. Afterwards the first remaining rectangle is selected; with none
            // left, SelectedMPRMain still refers to the removed entry.
            if (ListMPRMain != null && SelectedMPRMain != null)
            {
                LayoutViewModel.DeleteCertainRectangle(SelectedMPRMain.RectangleNumber);
                // Walking backwards lets the removal happen inside the loop; the method returns
                // after the first match.
                for (int i = ListMPRMain.Count - 1; i >= 0; i--)
                {
                    if (ListMPRMain[i].RectangleNumber == SelectedMPRMain.RectangleNumber)
                    {
                        ListMPRMain.Remove(ListMPRMain[i]);
                        if (ListMPRMain.Count != 0)
                            SelectedMPRMain = ListMPRMain[0];
                        return;
                    }
                }
            }
        }

        public DelegateCommand CPRDeleteCommand
        {
            // Built on each read; deletes the selected CPR line.
            get { return new DelegateCommand(CPRMainDelete); }
        }

        private void CPRMainDelete()
        {
            if (ListCPRMain != null && SelectedCPRMain != null)
            {
                // The second argument is true when the list holds at most one line, so this delete
                // removes the last one. With 1 line, 1-1<=0 is true; with 3 lines it is false.
                LayoutViewModel.DeleteCertainCPRLine(SelectedCPRMain.CPRLineNumber, ListCPRMain.Count - 1 <= 0);
                for (int i = ListCPRMain.Count - 1; i >= 0; i--)
                {
                    if (ListCPRMain[i].CPRLineNumber == SelectedCPRMain.CPRLineNumber)
                    {
                        ListCPRMain.Remove(ListCPRMain[i]);
                        if (ListCPRMain.Count > 0)
                        {
                            SelectedCPRMain = ListCPRMain[0];
                        }
                        else
                        {
                            // With no lines left nothing is reselected, so the volume is refreshed
                            // to redraw without a line.
                            LayoutViewModel.RefreshVolume();
                        }
                        return;
                    }
                }
            }
        }

        public DelegateCommand BezierCPRCommand
        {
            // Built on each read; starts a Bezier CPR line.
            get { return new DelegateCommand(BezierCPR); }
        }

        void BezierCPR()
        {
            // InitCPR adds a list entry and raises gCPRLineNumber only when its checks pass; the
            // draw call below runs either way with the current number.
            InitCPR();
             LayoutViewModel.DrawBezierCPRLine(gCPRLineNumber);
           
        }

        public DelegateCommand CPRCommand
        {
            // Built on each read; starts a straight CPR line.
            get { return new DelegateCommand(CPR); }
        }

        private void CPR()
        {
            
            InitCPR();
            // Draws with the number InitCPR just assigned, or with the previous one when InitCPR
            // returned early.
            LayoutViewModel.DrawCPRLine(gCPRLineNumber);
        }

        public void RefreshCPRList(int pCPRLineNumber)
        {
            // Handler of the layout's EventUpdateCPRLine. The entry is matched on the layout's
            // gCPRLineNumber, which SelectedCPRMain keeps in step, and it takes the layout's
            // transPoints.
            foreach (var curCPR in ListCPRMain)
            {
                if (curCPR.CPRLineNumber == LayoutViewModel.gCPRLineNumber)
                {  
                    curCPR.CPRPoints = LayoutViewModel.transPoints;
                }
            }
        }

        private void InitCPR()
        {
            // Needs a button press reported by the layout, the CPR type, and a planar active cell.
            // Each pass that gets through adds one numbered line and clears IsButtonPressed, so
            // the next line needs a new press.
            InteractorSelectorVM.IsCheckedNormal = true;
            if (LayoutViewModel.IsButtonPressed == false)
                return;

            // The layout may refuse the switch; the check below reads back the layout's own
            // VolumeType.
            SelectedVolume3DType = Volume3DType.CPR;
            
            if (LayoutViewModel.VolumeType != Volume3DType.CPR)
                return;

            LayoutViewModel.InitActiveViewerCell();

            // The 3D volume cell has no plane, and CPR lines are drawn only on planar cells.
            if (LayoutViewModel.ActiveViewerCell.PlanTypeIns == DicomPlanes.NONE)
                return;

            UpdateMouseEventState(null, MouseEventState.Default);

            gCPRLineNumber = gCPRLineNumber + 1;

            CPRLineListInfo newCPR=new CPRLineListInfo();
            newCPR.PlanTypeIns = LayoutViewModel.ActiveViewerCell.PlanTypeIns;
            newCPR.CPRLineNumber = gCPRLineNumber;

            //取消原有窗体事件
            LayoutViewModel.LayoutView.MouseMove -= LayoutView_MouseMove;
            // The drag handlers stay detached until UpdateMouseEventState reattaches them, which
            // leaves the mouse to CPR drawing.
            LayoutViewModel.LayoutView.MouseDown -= LayoutView_MouseDown;
            LayoutViewModel.LayoutView.MouseUp -= LayoutView_MouseUp;
            LayoutViewModel.LayoutView.MouseMove -= LayoutView_AutoAdjustMouseMove;
            //添加响应事件
            // Removed first so that each new line does not subscribe the handler once more.
            LayoutViewModel.EventUpdateCPRLine -= RefreshCPRList;
            LayoutViewModel.EventUpdateCPRLine += RefreshCPRList;

            // The plane is stored before the entry is selected; the selection setter sets it again
            // from the entry.
            LayoutViewModel.gPlanTypeIns = LayoutViewModel.ActiveViewerCell.PlanTypeIns;

            ListCPRMain.Add(newCPR);
            // Selecting the entry runs the SelectedCPRMain setter, which sets the layout's
            // gCPRLineNumber to the new number before drawing starts.
            SelectedCPRMain = newCPR;

            LayoutViewModel.IsButtonPressed = false;
        }

        public DelegateCommand MPRCommand
        {
            // Built on each read; adds an MPR rectangle.
            get { return new DelegateCommand(MPR); }
        }

        private void MPR()
        {
            // Makes one new MPR rectangle on the active planar cell. It is numbered, drawn by the
            // layout, stored with the layout's resulting rectangle and selected; then DefaultPVR
            // is set and ScrMPR shown.
            InteractorSelectorVM.IsCheckedNormal = true;
            SelectedVolume3DType = Volume3DType.MPR;

            if (LayoutViewModel.VolumeType != Volume3DType.MPR)
                return;

            LayoutViewModel.InitActiveViewerCell();

            if (LayoutViewModel.ActiveViewerCell.PlanTypeIns == DicomPlanes.NONE)
                return;

            // Numbers keep rising and are not reused after deletes.
            gMPRRectangleNumber = gMPRRectangleNumber + 1;

            MPRRectangleListInfo newMPRRectangle = new MPRRectangleListInfo();
            newMPRRectangle.RectangleNumber = gMPRRectangleNumber;
            newMPRRectangle.PlanTypeIns = LayoutViewModel.ActiveViewerCell.PlanTypeIns;

            // Setting BatchPlane re-enters SelectedVolume3DType with MPR, which is already
            // current, so only the cell clean-up runs; it also sets IsBatch.
            BatchPlane = LayoutViewModel.ActiveViewerCell.PlanTypeIns;

            LayoutViewModel.DrawMPRRectangle(newMPRRectangle);

            // Read after DrawMPRRectangle, which leaves the drawn rectangle in the layout's
            // rectangle field.
            newMPRRectangle.MprRectangle = LayoutViewModel.rectangle;

            ListMPRMain.Add(newMPRRectangle);
            SelectedMPRMain = newMPRRectangle;

            // DefaultPVR is not one of the drag states, so UpdateMouseEventState hands it to the
            // ROI layer and the drag handlers stay detached; the parameter value plays no part for
            // it.
            UpdateMouseEventState(1, MouseEventState.DefaultPVR);

            var volumeCell = LayoutViewModel.ViewerLayoutMgr.DisplayedCells[0];
            if (volumeCell != null)
            {
                ViewerControl viewer = volumeCell.GetViewer();
                viewer.ScrMPR.Visibility = Visibility.Visible;
            }
        }
        
        public DelegateCommand BatchCommand
        {
            // Built on each read; starts the MPR batch save.
            get { return new DelegateCommand(SaveMPRImage); }
        }

        /// <summary>
        /// 保存MPR图像
        /// </summary>
        private void SaveMPRImage()
        {
            // Without any rectangle there is no region to reformat, so only a warning is shown.
            if (ListMPRMain.Count == 0)
            {
                CustomMessageBox messageBox = new CustomMessageBox();
                messageBox.ShowMessageBox(Application.Current.MainWindow, "没有图像数据",
               TranslationManager.Instance.TranslationProvider.Translate("InformationKey").ToString(),
               MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Borderless transparent window holding an indeterminate bar; it is shown modally once
            // the save has started.
            Window wnd = new Window();
            wnd.AllowsTransparency = true;
            wnd.WindowStyle = WindowStyle.None;
            wnd.Background = Brushes.Transparent;
            wnd.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            ProgressBar pb = new ProgressBar();
            pb.Width = 500;
            pb.Height = 35;
            pb.IsIndeterminate = true;
            wnd.Content = pb;
            #region 创建批处理界面

            //获取批处理的界面
            BatchSetting BSView = new BatchSetting();
            BatchSettingViewModel BSVM = new BatchSettingViewModel(BSView); ;
            BSView.DataContext = BSVM;
            BSVM.SeriseNumber = gBSSeriseNumber++.ToString();
            // The study is taken from the first displayed cell's active scene, which must hold a
            // SceneImg.
            DicomDataset dataset = this.LayoutViewModel.ViewerLayoutMgr.DisplayedCells.FirstOrDefault().ActiveScene.SceneObjList.OfType<SceneImg>().FirstOrDefault().GetCopyDataset();
            String studyInstanceUID = dataset.GetString(DicomTag.StudyInstanceUID);
            IStudySearchModel studySearchModel = _container.Resolve<IStudySearchModel>();
            List<SeriesRecord> seriesRecords = studySearchModel.SearchSeriesOfStudy(studyInstanceUID).ToList();
            int maxSeriesNumber = 0;
            foreach(var seriesRecord in seriesRecords)
            {
                // Series numbers that are not plain digits, such as an empty value or "3a", are
                // skipped.
                if (!isnumeric(seriesRecord.SeriesNumber))
                    continue;
                if (Convert.ToInt32( seriesRecord.SeriesNumber)> maxSeriesNumber)
                {
                    maxSeriesNumber = Convert.ToInt32(seriesRecord.SeriesNumber);
                }
            }

            // If the study already uses the offered number or a higher one, the offer moves just
            // past it. For example, with the counter at 60002 after the increment and 60005
            // already in the study, the dialog offers 60006.
            if (gBSSeriseNumber - 1 <= maxSeriesNumber)
            {
                gBSSeriseNumber = maxSeriesNumber+ 1;
                BSVM.SeriseNumber = gBSSeriseNumber.ToString();
            }
            BSView.ShowDialog();
            #endregion
            // The flag is cleared at once, so the next use of this dialog model starts unsaved.
            if (BSVM.IsSaved)
            {
                BSVM.IsSaved = false;
                // Keeping 60010 in the dialog makes the next offer 60011.
                gBSSeriseNumber = Convert.ToInt32(BSVM.SeriseNumber) + 1;
                // The save runs on a pool thread; UI work inside it goes through the dispatcher.
                Task.Run(async () =>
                {
                    // SelectedMPRMain.MprRectangle gives the region. The returned folder is
                    // imported into the store and deleted afterwards.
                    var folder = LayoutViewModel.SaveMPRImage(BatchPlane, SliceNumber, Interval, SliceThickness, SelectedMPRMain.MprRectangle, BSVM.SeriseNumber, BSVM.SeriseComment, IsSaveChecked);
                    if (folder != null && _container != null)
                    {
                        IDicomMedia media = _container.Resolve<IDicomMedia>();
                        await media.ImportFromDirectoryAsync(new DirectoryInfo(folder));
                    }
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        wnd.Close();
                        CustomMessageBox messageBox = new CustomMessageBox();
                        messageBox.ShowMessageBox(Application.Current.MainWindow, "保存成功",
                           TranslationManager.Instance.TranslationProvider.Translate("InformationKey").ToString(),
                           MessageBoxButton.OK, MessageBoxImage.Information);
                    });
                    // Cleanup comes after the success message; a throw before this point leaves
                    // the folder in place.
                    if (Directory.Exists(folder))
                    {
                        foreach (var file in Directory.GetFileSystemEntries(folder))
                        {
                            File.Delete(file);
                        }
                        Directory.Delete(folder);
                    }
                }).ContinueWith(t => CloseProgressOnFailure(t, wnd), TaskScheduler.FromCurrentSynchronizationContext());
                // This call blocks until the worker, or on a failure the continuation, closes the
                // progress window.
                wnd.ShowDialog();
            }
        }
        /// <summary>
        /// 判断是否是数字
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public bool isnumeric(string str)
        {
            // Accepts only non-empty strings of ASCII digits 0 to 9; "-5", " 7" and "1.0" all give
            // false.
            if (string.IsNullOrEmpty(str))
                return false;
            char[] c = new char[str.Length];
            c = str.ToCharArray();
            for (int i = 0; i < str.Length; i++)
            {
                if (c[i] < 48 || c[i] > 57)
                    return false;//你输入的不是数字
            }
            return true;
        }
        public DelegateCommand SaveCPRimageCommand
        {
            // Built on each read; starts the CPR batch save.
            get { return new DelegateCommand(SaveCPRimage); }
        }

        private void SaveCPRimage()
        {
            if (ListCPRMain.Count == 0)
            {
                CustomMessageBox messageBox = new CustomMessageBox();
                messageBox.ShowMessageBox(Application.Current.MainWindow, "没有图像数据",
               TranslationManager.Instance.TranslationProvider.Translate("InformationKey").ToString(),
               MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A selected line with no points yet has nothing to reformat.
            if (_selectedCPRMain.CPRPoints.Count == 0)
            {
                CustomMessageBox messageBox = new CustomMessageBox();
                messageBox.ShowMessageBox(Application.Current.MainWindow, "没有图像数据",
                TranslationManager.Instance.TranslationProvider.Translate("InformationKey").ToString(),
                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Window wnd = new Window();
            wnd.AllowsTransparency = true;
            wnd.WindowStyle = WindowStyle.None;
            wnd.Background = Brushes.Transparent;
            wnd.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            ProgressBar pb = new ProgressBar();
            pb.Width = 500;
            pb.Height = 35;
            pb.IsIndeterminate = true;
            wnd.Content = pb;
            #region 创建批处理界面
            BatchSetting BSView = new BatchSetting();
            BatchSettingViewModel BSVM = new BatchSettingViewModel(BSView); ;
            BSView.DataContext = BSVM;
            // Same numbering as the MPR save, including the check against the study's highest
            // series number below.
            BSVM.SeriseNumber = gBSSeriseNumber++.ToString();
            DicomDataset dataset = this.LayoutViewModel.ViewerLayoutMgr.DisplayedCells.FirstOrDefault().ActiveScene.SceneObjList.OfType<SceneImg>().FirstOrDefault().GetCopyDataset();
            String studyInstanceUID = dataset.GetString(DicomTag.StudyInstanceUID);
            IStudySearchModel studySearchModel = _container.Resolve<IStudySearchModel>();
            List<SeriesRecord> seriesRecords = studySearchModel.SearchSeriesOfStudy(studyInstanceUID).ToList();
            int maxSeriesNumber = 0;
            foreach (var seriesRecord in seriesRecords)
            {
                if (!isnumeric(seriesRecord.SeriesNumber))
                    continue;
                if (Convert.ToInt32(seriesRecord.SeriesNumber) > maxSeriesNumber)
                {
                    maxSeriesNumber = Convert.ToInt32(seriesRecord.SeriesNumber);
                }
            }

            if (gBSSeriseNumber - 1 <= maxSeriesNumber)
            {
                gBSSeriseNumber = maxSeriesNumber + 1;
                BSVM.SeriseNumber = gBSSeriseNumber.ToString();
            }
            BSView.ShowDialog();
            #endregion
            if (BSVM.IsSaved)
            {
                BSVM.IsSaved = false;
                gBSSeriseNumber = Convert.ToInt32(BSVM.SeriseNumber) + 1;
                Task.Run(() =>
                {
                    
                     // The layout saves from its current CPR line state; no folder is returned,
                     // imported or deleted on this path.
                     LayoutViewModel.SaveCPRImage(BSVM.SeriseNumber, BSVM.SeriseComment, IsSaveChecked);
                    
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        wnd.Close();
                        CustomMessageBox messageBox = new CustomMessageBox();
                        messageBox.ShowMessageBox(Application.Current.MainWindow, "保存成功",
                           TranslationManager.Instance.TranslationProvider.Translate("InformationKey").ToString(),
                           MessageBoxButton.OK, MessageBoxImage.Information);
                    });
                }).ContinueWith(t => CloseProgressOnFailure(t, wnd), TaskScheduler.FromCurrentSynchronizationContext());
                // Blocks until the worker, or on failure the continuation, closes the progress
                // window.
                wnd.ShowDialog();
            }
        }

        /// <summary>
        /// Continuation of the MPR and CPR saves' workers. One that threw never reached its Close,
        /// so the progress window is closed here and the failure shown.
        /// </summary>
        private void CloseProgressOnFailure(Task task, Window wnd)
        {
            // A task that finished normally has already closed the window itself.
            if (!task.IsFaulted)
                return;
            Logger logger = LogManager.GetLogger("Reviewer");
            // The AggregateException text holds the worker's exception with its stack.
            logger.Error(task.Exception.ToString());
            // A window that the worker closed before it threw is not closed twice.
            if (!wnd.IsVisible)
                return;
            wnd.Close();
            CustomMessageBox messageBox = new CustomMessageBox();
            messageBox.ShowMessageBox(Application.Current.MainWindow, "保存图像！",
                TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        public bool IsBatch
        {
            get
            {
                return _isBatch;
            }
            private set
            {
                // Set only by BatchPlane; bindings see the change through SetProperty.
                SetProperty(ref _isBatch, value, "IsBatch");
            }
        }

        public MelveVanRenderer.DicomPlanes BatchPlane
        {
            get
            {
                return _batchPlane;
            }
            set
            {
                _batchPlane = value;
                // Any plane but NONE forces the MPR type and sets IsBatch; NONE only clears
                // IsBatch. The change is raised even when the value is unchanged.
                if (BatchPlane != DicomPlanes.NONE)
                {
                    IsBatch = true;
                    SelectedVolume3DType = Volume3DType.MPR;
                }
                else
                {
                    IsBatch = false;
                }
                RaisePropertyChanged("BatchPlane");
            }
        }

        public ObservableCollection<CPRLineListInfo> ListCPRMain
        {
            get
            {
                return _listCPRMain;
            }
            set
            {
                // Replacing the collection is announced. Handlers that hold the old collection
                // keep it, while the setters here read _listCPRMain.
                _listCPRMain = value;
                RaisePropertyChanged("ListCPRMain");
            }
        }

        public ObservableCollection<MPRRectangleListInfo> ListMPRMain
        {
            get
            {
                return _listMPRMain;
            }
            set
            {
                // Replacing the collection is announced; the members here read ListMPRMain or
                // _listMPRMain, both backed by this field.
                _listMPRMain = value;
                RaisePropertyChanged("ListMPRMain");
            }
        }

        public MPRRectangleListInfo SelectedMPRMain
        {
            get
            {
                return _selectedMPRMain;
            }
            set
            {
                _selectedMPRMain = value;
                RaisePropertyChanged("SelectedMPRMain");
                // A non-null rectangle makes its plane's cell active, marks that plane on the
                // layout, redraws the rectangle and shows ScrMPR. Null is stored and announced but
                // changes nothing in the layout.
                if (_selectedMPRMain != null)
                {
                    LayoutViewModel.ResetActiveViewerCell(value.PlanTypeIns);
                    this.LayoutViewModel.SelectedMprRectangle = value.PlanTypeIns;
                    LayoutViewModel.ShowCertainRectangle(_selectedMPRMain.RectangleNumber, _selectedMPRMain.MprRectangle, _selectedMPRMain.PlanTypeIns);

                    var volumeCell = LayoutViewModel.ViewerLayoutMgr.DisplayedCells[0];
                    if (volumeCell != null)
                    {
                        ViewerControl viewer = volumeCell.GetViewer();
                        viewer.ScrMPR.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        public CPRLineListInfo SelectedCPRMain
        {
            get
            {
                return _selectedCPRMain;
            }
            set
            {
                _selectedCPRMain = value;
                RaisePropertyChanged("SelectedCPRMain");
                // Points the layout's CPR number and plane at the chosen line, refreshes the
                // volume if the line has no points yet, and shows it.
                if (_selectedCPRMain != null)
                {
                    LayoutViewModel.ResetActiveViewerCell(_selectedCPRMain.PlanTypeIns);
                    LayoutViewModel.gCPRLineNumber = _selectedCPRMain.CPRLineNumber;
                    LayoutViewModel.gPlanTypeIns = _selectedCPRMain.PlanTypeIns;
                    if (GetSelectedCPRLineListInfo().CPRPoints.Count == 0)
                    {
                        LayoutViewModel.RefreshVolume();
                    }
                    LayoutViewModel.ShowCertainCPRLine(_selectedCPRMain.CPRLineNumber, _selectedCPRMain.CPRPoints, _selectedCPRMain.PlanTypeIns);
                    if (_selectedCPRMain.CPRLineNumber < _listCPRMain[_listCPRMain.Count - 1].CPRLineNumber)
                    {
                        LayoutViewModel.DisDrawCPRLine(_selectedCPRMain.CPRLineNumber);
                    }
                }
            }
        }
        /// <summary>
        /// 将界面中的坐标点变换为三维的坐标
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        private Vector3D TwoDToThreeD(double x, double y)
        {
            double z = 0;

            double distanceSquare = x * x + y * y;

            if (distanceSquare >= 1)
            {
                x = x / Math.Pow(distanceSquare, 0);
                y = y / Math.Pow(distanceSquare, 0);
                z = 0;
            }
            else
            {
                z = Math.Pow(1 - distanceSquare, 0);
            }

            return new Vector3D(x, y, z);
        }

        /// <summary>
        /// 获取每步旋转所需经过的长度，根据像素最大跨度
        /// </summary>
        /// <returns></returns>
        private double GetPxLen()
        {
            // Returns the largest of the volume's width, height and depth; for 512, 512 and 300 it
            // returns 512.
            double maxWidth = LayoutViewModel.Image3D.Data.ActualWidth();
            double maxHeight = LayoutViewModel.Image3D.Data.ActualHeight();
            double maxDepth = LayoutViewModel.Image3D.Data.ActualDepth();

            //拿到最长边
            double maxPxLen = maxWidth > maxHeight ? (maxWidth > maxDepth ? maxWidth : maxDepth) :
                (maxHeight > maxDepth ? maxHeight : maxDepth);
          
            return maxPxLen;
        }

        /// <summary>
        /// 切片页码
        /// </summary>
        public int SliceNumber
        {
            get
            {
                return _sliceNumber;
            }
            set
            {
                try
                {
                    // Trace from a user change to 30 with both guards open: the page is shown and
                    // this guard closed; the Interval setter takes the new spacing, closes its own
                    // guard and sets SliceNumber again, which is ignored here; then this guard is
                    // reopened, the change raised and the interval guard reopened.
                    if (this.CanChangeSliceNumber)
                    {
                        // Values below 1 are dropped without touching either guard.
                        if (value < 1)
                            return;
                        _sliceNumber = value;
                        LayoutViewModel.DisplayPageForScene(value);

                        this.CanChangeSliceNumber = false;
                        // A change that came from moving in the view only updates the page. The
                        // move flag is cleared and this guard reopened without recomputing
                        // Interval.
                        if (LayoutViewModel.IsMoveAction)
                        {
                            LayoutViewModel.IsMoveAction = false;
                            this.CanChangeSliceNumber = true;
                        }
                        else
                        {
                            // The spacing the layout returns for this count is rounded to two
                            // places before it enters the Interval setter.
                            Interval = (float)Math.Round(this.LayoutViewModel.UpdateMPRInterval(value),2);
                        }
                        RaisePropertyChanged("SliceNumber");
                        this.CanChangeInterval = true;
                    }   
                }
                catch(Exception ex)
                {
                    // Any error here is shown as raw exception text in a plain message box.
                    System.Windows.MessageBox.Show(ex.ToString());
                }
            }
        }

        /// <summary>
        /// 切片厚度
        /// </summary>
        public float SliceThickness
        {
            get
            {
                return _sliceThickness;
            }
            set
            {
                // Values below 0.1 are ignored. The layout may adjust the requested value, and
                // what it returns is stored rounded to two places; a returned 0.756 becomes 0.76.
                if (value >= 0.1)
                {
                    _sliceThickness = LayoutViewModel.SetMPRSliceThickness(value);
                    _sliceThickness = (float)Math.Round(_sliceThickness, 2);
                    RaisePropertyChanged("SliceThickness");
                }
            }
        }

        public void ResetSliceThickness()
        {
            // Goes through the setter, so the layout receives 0.5 and may adjust it.
            SliceThickness = 0.5f;
        }
        #endregion

        #region inject arguments
        public ViewControl3DViewModel(LayoutViewControl pLayoutViewCtl,Dispatcher pDispatcher)
        {
            // The container must exist first, because the window repository and the report service
            // are resolved from it.
            _container = ContainerManager.GetContainer();
            _layoutViewCtl = pLayoutViewCtl;
            _dispatcher = pDispatcher;
            _defaultWindowRepository = _container.Resolve<IDefaultWindowRepository>();


            // Created before the subscriptions below, since each of them goes through it.
            LayoutViewModel = new LayoutViewControl3DViewModel(_layoutViewCtl);

            _reportTemp = _container.Resolve<IReportTemp>();

            #region 订阅布局控件鼠标事件以及3D类型变化事件
            // These drag handlers are the ones UpdateMouseEventState detaches and reattaches. The
            // right-button handler and the layout events are never detached here.
            LayoutViewModel.LayoutView.MouseMove += LayoutView_MouseMove;
            LayoutViewModel.LayoutView.MouseDown += LayoutView_MouseDown;
            LayoutViewModel.LayoutView.MouseUp += LayoutView_MouseUp;
            LayoutViewModel.LayoutView.MouseRightButtonUp += LayoutView_RightMouseUp;
            LayoutViewModel.Selected3DVolumeTypeChanged += LayoutViewModel_Selected3DVolumeTypeChanged;
            LayoutViewModel.EventUpdateSliceNumber += UpdateSliceNumber;
            LayoutViewModel.EventUpdateSliceThickness += UpdateSliceThickness;
            LayoutViewModel.EventUpdateMaskState += MakeDrawMaskDisable;
            LayoutViewModel.EventGetSelectedMPRRectangleListInfo += GetSelectedMPRRectangleListInfo;
            LayoutViewModel.EventGetSelectedCPRLineListInfo += GetSelectedCPRLineListInfo;
            #endregion

            // Runs after all subscriptions, so events the layout raises while arranging already
            // reach this view model.
            LayoutViewModel.ChangeLayout(2, 2, 0);
        }
        /// <summary>
        /// 更新切片数
        /// </summary>
        public void UpdateSliceNumber()
        {
            // Called through the layout's EventUpdateSliceNumber. Closing the interval guard and
            // opening the slice guard lets the layout's number through while the Interval step
            // inside the SliceNumber setter is ignored; that setter reopens the interval guard at
            // its end. A number below 1 is dropped and leaves the interval guard closed.
            this.CanChangeInterval = false;
            this.CanChangeSliceNumber = true;
            SliceNumber = LayoutViewModel.SliceNumber;
        }
        /// <summary>
        /// 更新切片厚度
        /// </summary>
        public void UpdateSliceThickness()
        {
            // Called through EventUpdateSliceThickness; the value goes through the setter and so
            // back through SetMPRSliceThickness.
            SliceThickness = LayoutViewModel.GetMPRSliceThickness();
        }

        public MPRRectangleListInfo GetSelectedMPRRectangleListInfo()
        {
            // Handler that lets the layout ask for the current MPR selection.
            return SelectedMPRMain;
        }

        public CPRLineListInfo GetSelectedCPRLineListInfo()
        {
            // Handler that lets the layout ask for the current CPR selection; the SelectedCPRMain
            // setter calls it as well.
            return SelectedCPRMain;
        }

        public  async void Display(string SelectedPath,string lutFolderName = null)
        {
            // Loads the first LUT from the named folder, "DEFAULT" when none is given; a folder
            // with no LUT passes null to the layout.
            if (lutFolderName == null)
                lutFolderName = "DEFAULT";
            LUTRepository repo = new LUTRepository();
            IEnumerable<VrtLUT> lutList= repo.GetAllLUTs(lutFolderName);
            IVrtLUT lut = null;
            if (lutList.Count() > 0)
                lut = lutList.FirstOrDefault();

            var progressView = new ProgressBarView();
            progressView.Owner = Application.Current.MainWindow;
            progressView.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The progress window is modeless and is closed once the layout has finished loading.
            progressView.Show();
            LayoutViewModel.ClearCameraTransform();
            await LayoutViewModel.InitializeAsync(lut, _dispatcher, SelectedPath);
            progressView.Close();
            // Clearing the batch plane after loading sets IsBatch false.
            BatchPlane = DicomPlanes.NONE;
        }
        /// <summary>
        /// 加载DICOM文件
        /// </summary>
        public void LoadDicomFiles()
        {
            System.Windows.Forms.FolderBrowserDialog folderDlg = new System.Windows.Forms.FolderBrowserDialog();

            // A cancelled folder dialog loads nothing.
            if (folderDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                string path = folderDlg.SelectedPath;
                Display(path, "DEFAULT");
            }
        }

        private void LayoutViewModel_Selected3DVolumeTypeChanged(object sender, Selected3DVolumeTypeChangedEventArgs e)
        {
            // Any type change reported by the layout checks VRT, whatever the event arguments say.
            IsCheckedVRT = true;
        }

        private void LayoutView_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // While mask drawing is on, the press belongs to the mask and no drag starts.
                if (CanDrawMask)
                    return;

                LayoutViewControl layoutView = sender as LayoutViewControl;
                LayoutViewControl3DViewModel layoutViewModel = layoutView.DataContext as LayoutViewControl3DViewModel;
                if (layoutViewModel == null) return;

                // The press position is the start point of the drag; capturing the mouse keeps
                // move events coming when the pointer leaves the control.
                hitPoint = e.GetPosition(sender as IInputElement);
                Mouse.Capture(e.Source as UIElement);
                hitDown = true;

                // On the 3D cell, outside MPR and CPR, rendering drops to low resolution for the
                // drag and is raised again on mouse-up.
                if (layoutViewModel.ActiveViewerCell?.PlanTypeIns == DicomPlanes.NONE
                 && layoutViewModel.VolumeType != Volume3DType.MPR
                 && layoutViewModel.VolumeType != Volume3DType.CPR)
                {
                    layoutViewModel.SetResolution(Resolution.Low);
                    layoutViewModel.RefreshVolume();
                }
            }
            catch (Exception ex)
            {
                Logger logger = LogManager.GetLogger("Reviewer");
                logger.Error(ex.ToString());
                CustomMessageBox messageBox = new CustomMessageBox();
                messageBox.ShowMessageBox(Application.Current.MainWindow, "鼠标操作失败！",
                    TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 右键弹起
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LayoutView_RightMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Releases capture and restores the arrow cursor before the null check, so this
            // happens even for a sender without a 3D layout context.
            if (CanDrawMask)
                return;
            LayoutViewControl layoutView = sender as LayoutViewControl;
            LayoutViewControl3DViewModel layoutViewModel = layoutView.DataContext as LayoutViewControl3DViewModel;
            (e.Source as UIElement).ReleaseMouseCapture();
            (e.Source as FrameworkElement).Cursor = System.Windows.Input.Cursors.Arrow;
            if (layoutViewModel == null) return;

            // Navigation states ignore the right button here. For any ROI or drawing state, a
            // right release while the left button is up cancels the tool back to Default.
            if (_mouseEventState == MouseEventState.Default ||
                _mouseEventState == MouseEventState.Rotate ||
                _mouseEventState == MouseEventState.WWWL ||
                _mouseEventState == MouseEventState.Zoom ||
                _mouseEventState == MouseEventState.Move)
                return;

            if (e.LeftButton != MouseButtonState.Pressed)
            {
                InteractorSelectorVM.IsCheckedDefault = true;
                UpdateMouseEventState(null, MouseEventState.Default);
            }
        }


        /// <summary>
        /// 鼠标左键弹起事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LayoutView_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (CanDrawMask)
                    return;

                LayoutViewControl layoutView = sender as LayoutViewControl;
                LayoutViewControl3DViewModel layoutViewModel = layoutView.DataContext as LayoutViewControl3DViewModel;

                // The view that last received a mouse-up becomes the target for SaveDicom,
                // filming, the ROI commands and window presets. Each of them falls back to
                // LayoutViewModel when no mouse-up has happened yet.
                _curLayoutViewModel = layoutViewModel;

                (e.Source as UIElement).ReleaseMouseCapture();
                (e.Source as FrameworkElement).Cursor = System.Windows.Input.Cursors.Arrow;
                // Capture and cursor are restored even when the sender has no 3D layout context;
                // only the resolution step below needs one.
                if (layoutViewModel == null) return;

                if (hitDown)
                {
                    // Only a drag that began with LayoutView_MouseDown restores resolution. The
                    // capture is released on the main layout's active cell host, where the move
                    // handler captured it.
                    hitDown = false;

                    Canvas layoutControlCanvas =  LayoutViewModel.ActiveViewerCell.Host;
                    layoutControlCanvas.ReleaseMouseCapture();

                    if (layoutViewModel.ActiveViewerCell?.PlanTypeIns == DicomPlanes.NONE
                        && layoutViewModel.VolumeType != Volume3DType.MPR
                        && layoutViewModel.VolumeType != Volume3DType.CPR)
                    {
                        // High resolution is restored and the volume re-rendered once the drag
                        // ends.
                        layoutViewModel.SetResolution(Resolution.High);
                        layoutViewModel.RefreshVolume();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger logger = LogManager.GetLogger("Reviewer");
                logger.Error(ex.ToString());
                CustomMessageBox messageBox = new CustomMessageBox();
                messageBox.ShowMessageBox(Application.Current.MainWindow, "鼠标操作失败！",
                    TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 鼠标移动事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LayoutView_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (CanDrawMask)
                    return;

                // Without a press handled here nothing is dragged; the event is still marked
                // handled at the end.
                if (hitDown)
                {
                    LayoutViewControl layoutView = sender as LayoutViewControl;
                    Point p = e.GetPosition(sender as IInputElement);
                    // Change since the previous handled position; each branch advances hitPoint
                    // after it has used this delta.
                    Vector move = p - hitPoint;

                    Vector3D vPreHitPoint;
                    Vector3D vNewHitPoint;
                    Vector3D vRotateAxis;
                    double dRotateAngle;

                    switch (_mouseEventState)
                    {
                        case MouseEventState.Default:
                        case MouseEventState.WWWL:
                            {
                                // In Default and WWWL, both buttons on the 3D cell rotate;
                                // otherwise right pans, middle zooms on vertical motion and left
                                // changes the window level.
                                if (LayoutViewModel.ActiveViewerCell.PlanTypeIns == DicomPlanes.NONE &&
                                    e.IsLeftAndRightButtonPressed())
                                {
                                    //3D转动
                                    LayoutViewControl3DViewModel layoutViewModel = (sender as FrameworkElement).DataContext as LayoutViewControl3DViewModel;
                                    
                                    if (layoutViewModel == null) return;
                                    Canvas layoutControlCanvas = LayoutViewModel.ActiveViewerCell.Host;

                                    // Moves under 0.001 pixels are dropped, and hitPoint is not
                                    // advanced for them.
                                    if (move.Length > 0.001)
                                    {
                                        layoutControlCanvas.CaptureMouse();

                                        // Only moves whose original source is a Canvas or an Image
                                        // turn the model.
                                        if (e.OriginalSource is Canvas || e.OriginalSource is System.Windows.Controls.Image)
                                        {
                                            Scene curScene = layoutViewModel.ViewerLayoutMgr.GetScene(layoutControlCanvas);
                                            ViewerCell viewerCell=layoutViewModel.ViewerLayoutMgr.DisplayedCells.FirstOrDefault(
                                                i => i.PlanTypeIns == DicomPlanes.NONE);
                                            // The model turns only when the canvas shows the
                                            // active scene of the first non-planar cell, the 3D
                                            // volume cell.
                                            if (curScene != null&& viewerCell != null&& viewerCell.ActiveScene== curScene)
                                            {
                                                #region 真实3D旋转方案
                                                vPreHitPoint = TwoDToThreeD((hitPoint.X - layoutControlCanvas.ActualWidth * 0.5) / (layoutControlCanvas.ActualWidth * 0.5), (hitPoint.Y - layoutControlCanvas.ActualHeight * 0.5) / (layoutControlCanvas.ActualHeight * 0.5));
                                                vNewHitPoint = TwoDToThreeD((p.X - layoutControlCanvas.ActualWidth * 0.5) / (layoutControlCanvas.ActualWidth * 0.5), (p.Y - layoutControlCanvas.ActualHeight * 0.5) / (layoutControlCanvas.ActualHeight * 0.5));
                                                vRotateAxis = Vector3D.CrossProduct(vPreHitPoint, vNewHitPoint);
                                                vRotateAxis.Normalize();
                                                dRotateAngle = Vector3D.AngleBetween(vPreHitPoint, vNewHitPoint);
                                               
                                                // Each step turns by the pixel change divided by 6,
                                                // in degrees. A 30 px drag to the right turns 5°
                                                // about Y; 12 px downward turns -2° about X for the
                                                // renderer.
                                                RotateTransform3D rotateTransformX = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), -(p.Y - hitPoint.Y) / 6.0));
                                                RotateTransform3D rotateTransformY = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), (p.X - hitPoint.X) / 6.0));
                                                Transform3DGroup transformGroup = new Transform3DGroup();
                                                transformGroup.Children.Add(rotateTransformX);
                                                transformGroup.Children.Add(rotateTransformY);
                                               
                                                renderModelRotate = transformGroup.Value;
                                                // Only the 3x3 rotation part is passed; the
                                                // translation column is zero and the last element 1.
                                                layoutViewModel.Image3D?.Rotate(
                                                    (Single)(renderModelRotate.M11),
                                                    (Single)(renderModelRotate.M12),
                                                    (Single)(renderModelRotate.M13), 0.0f, 
                                                    (Single)(renderModelRotate.M21),
                                                    (Single)(renderModelRotate.M22), 
                                                    (Single)(renderModelRotate.M23), 0.0f, 
                                                    (Single)(renderModelRotate.M31), 
                                                    (Single)(renderModelRotate.M32), 
                                                    (Single)(renderModelRotate.M33), 0.0f, 
                                                    0.0f,0.0f,0.0f,1.0f);

                                                // MPR, CPR and PVR volumes are not re-rendered on
                                                // each rotation step.
                                                if (layoutViewModel.VolumeType != Volume3DType.CPR
                                                    && layoutViewModel.VolumeType != Volume3DType.MPR
                                                    && layoutViewModel.VolumeType != Volume3DType.PVR)
                                                    layoutViewModel.RefreshVolume();
                                                #endregion

                                                #region 模拟伪3D旋转方案：此方案是通过同时修改所有屏幕空间的模型来实现的，但是模拟旋转的感觉并没有3D旋转的感觉好
                                                Viewport3D vp = viewerCell.GetViewer().GetViewPort3D();
                                                ProjectionCamera projectionCamera = vp.Camera as ProjectionCamera;
                                               
                                                // The screen models turn about X with the opposite
                                                // sign to the renderer step above: +dy/6 instead of
                                                // -dy/6.
                                                RotateTransform3D modelRotateTransformX = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), (p.Y - hitPoint.Y) / 6.0));
                                                RotateTransform3D modelRotateTransformY = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), (p.X - hitPoint.X) / 6.0));
                                               
                                                // TransformGroup keeps growing. Each move adds two
                                                // rotations, so it holds the whole drag history, and
                                                // every model of the first visual gets this shared
                                                // group.
                                                layoutViewModel.TransformGroup.Children.Add(modelRotateTransformX);
                                                layoutViewModel.TransformGroup.Children.Add(modelRotateTransformY);
                                                Model3DCollection models = ((vp.Children.First() as ModelVisual3D).Content as Model3DGroup).Children;
                                                GeometryModel3D gm3d =models[1] as GeometryModel3D;
                                                
                                                foreach (Model3D item in models)
                                                {
                                                    item.Transform = layoutViewModel.TransformGroup;
                                                }
                                                #endregion
                                            }
                                            vPreHitPoint = TwoDToThreeD((hitPoint.X - layoutControlCanvas.ActualWidth * 0.5) / (layoutControlCanvas.ActualWidth * 0.5), -(hitPoint.Y - layoutControlCanvas.ActualHeight * 0.5) / (layoutControlCanvas.ActualHeight * 0.5));
                                            vNewHitPoint = TwoDToThreeD((p.X - layoutControlCanvas.ActualWidth * 0.5) / (layoutControlCanvas.ActualWidth * 0.5), -(p.Y - layoutControlCanvas.ActualHeight * 0.5) / (layoutControlCanvas.ActualHeight * 0.5));
                                            vRotateAxis = Vector3D.CrossProduct(vPreHitPoint, vNewHitPoint);
                                            vRotateAxis.Normalize();
                                            dRotateAngle = Vector3D.AngleBetween(vPreHitPoint, vNewHitPoint);
                                            // Advanced after every move that passed the 0.001
                                            // check, so the next step starts from here.
                                            hitPoint = p;
                                        }
                                    }
                                   
                                }
                                else if (LayoutViewModel.ActiveViewerCell.PlanTypeIns == DicomPlanes.NONE &&
                                    e.IsLeftAndRightButtonPressed())
                                {
                                    Cursor cursor = CursorSettings.CreateCursor(OperateState.Pan);
                                    (e.Source as FrameworkElement).Cursor = cursor;
                                    LayoutViewModel.Pan(move);
                                    hitPoint = p;
                                }
                                else
                                {
                                    // Right pans and middle zooms only on vertical motion; left
                                    // changes the window level. hitPoint advances even when no
                                    // button matched.
                                    if (e.IsRightButtonPressed())
                                    {
                                        Cursor cursor = CursorSettings.CreateCursor(OperateState.Pan);
                                        (e.Source as FrameworkElement).Cursor = cursor;
                                        LayoutViewModel.Pan(move);
                                    }
                                    else if (e.IsMiddleButtonPressed())
                                    {
                                        if (Math.Abs((p - hitPoint).Y) > double.Epsilon)
                                        {
                                            Cursor cursor = CursorSettings.CreateCursor(OperateState.Zoom);
                                            (e.Source as FrameworkElement).Cursor = cursor;
                                            LayoutViewModel.Scale(move);
                                        }
                                    }
                                    else if (e.IsLeftButtonPressed())
                                    {
                                        Cursor cursor = CursorSettings.CreateCursor(OperateState.WindowLevel);
                                        (e.Source as FrameworkElement).Cursor = cursor;
                                        LayoutViewModel.ChangeWWWL(move);
                                    }
                                    hitPoint = p;
                                }
                            }
                            break;
                        case MouseEventState.Rotate:
                            {
                                // In Rotate a single left or right button is enough to turn the 3D
                                // cell; the other branches follow the Default mapping.
                                if (LayoutViewModel.ActiveViewerCell.PlanTypeIns == DicomPlanes.NONE &&
                                    (e.IsLeftButtonPressed() || e.IsRightButtonPressed()))
                                {
                                    //3D转动
                                    LayoutViewControl3DViewModel layoutViewModel = (sender as FrameworkElement).DataContext as LayoutViewControl3DViewModel;
                                    if (layoutViewModel == null) return;
                                    Canvas layoutControlCanvas = LayoutViewModel.ActiveViewerCell.Host;

                                    if (move.Length > 0.001)
                                    {
                                        layoutControlCanvas.CaptureMouse();

                                        if (e.OriginalSource is Canvas || e.OriginalSource is System.Windows.Controls.Image)
                                        {
                                            Scene curScene = layoutViewModel.ViewerLayoutMgr.GetScene(layoutControlCanvas);
                                            ViewerCell viewerCell = layoutViewModel.ViewerLayoutMgr.DisplayedCells.FirstOrDefault(
                                                i => i.PlanTypeIns == DicomPlanes.NONE);
                                            if (curScene != null && viewerCell != null && viewerCell.ActiveScene == curScene)
                                            {
                                                #region 真实3D旋转方案
                                                vPreHitPoint = TwoDToThreeD((hitPoint.X - layoutControlCanvas.ActualWidth * 0.5) / (layoutControlCanvas.ActualWidth * 0.5), (hitPoint.Y - layoutControlCanvas.ActualHeight * 0.5) / (layoutControlCanvas.ActualHeight * 0.5));
                                                vNewHitPoint = TwoDToThreeD((p.X - layoutControlCanvas.ActualWidth * 0.5) / (layoutControlCanvas.ActualWidth * 0.5), (p.Y - layoutControlCanvas.ActualHeight * 0.5) / (layoutControlCanvas.ActualHeight * 0.5));
                                                vRotateAxis = Vector3D.CrossProduct(vPreHitPoint, vNewHitPoint);
                                                vRotateAxis.Normalize();
                                                dRotateAngle = Vector3D.AngleBetween(vPreHitPoint, vNewHitPoint);

                                                RotateTransform3D rotateTransformX = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), -(p.Y - hitPoint.Y) / 6.0));
                                                RotateTransform3D rotateTransformY = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), (p.X - hitPoint.X) / 6.0));
                                                Transform3DGroup transformGroup = new Transform3DGroup();
                                                transformGroup.Children.Add(rotateTransformX);
                                                transformGroup.Children.Add(rotateTransformY);

                                                renderModelRotate = transformGroup.Value;
                                                layoutViewModel.Image3D?.Rotate(
                                                    (Single)(renderModelRotate.M11),
                                                    (Single)(renderModelRotate.M12),
                                                    (Single)(renderModelRotate.M13), 0.0f,
                                                    (Single)(renderModelRotate.M21),
                                                    (Single)(renderModelRotate.M22),
                                                    (Single)(renderModelRotate.M23), 0.0f,
                                                    (Single)(renderModelRotate.M31),
                                                    (Single)(renderModelRotate.M32),
                                                    (Single)(renderModelRotate.M33), 0.0f,
                                                    0.0f, 0.0f, 0.0f, 1.0f);
                                                if (layoutViewModel.VolumeType != Volume3DType.CPR
                                                    && layoutViewModel.VolumeType != Volume3DType.MPR
                                                    && layoutViewModel.VolumeType != Volume3DType.PVR)
                                                    layoutViewModel.RefreshVolume();
                                                #endregion

                                                #region 模拟伪3D旋转方案：此方案是通过同时修改所有屏幕空间的模型来实现的，但是模拟旋转的感觉并没有3D旋转的感觉好
                                                Viewport3D vp = viewerCell.GetViewer().GetViewPort3D();
                                                ProjectionCamera projectionCamera = vp.Camera as ProjectionCamera;

                                                RotateTransform3D modelRotateTransformX = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), (p.Y - hitPoint.Y) / 6.0));
                                                RotateTransform3D modelRotateTransformY = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), (p.X - hitPoint.X) / 6.0));

                                                layoutViewModel.TransformGroup.Children.Add(modelRotateTransformX);
                                                layoutViewModel.TransformGroup.Children.Add(modelRotateTransformY);
                                                Model3DCollection models = ((vp.Children.First() as ModelVisual3D).Content as Model3DGroup).Children;
                                                GeometryModel3D gm3d = models[1] as GeometryModel3D;

                                                foreach (Model3D item in models)
                                                {
                                                    item.Transform = layoutViewModel.TransformGroup;
                                                }
                                                #endregion
                                            }
                                            vPreHitPoint = TwoDToThreeD((hitPoint.X - layoutControlCanvas.ActualWidth * 0.5) / (layoutControlCanvas.ActualWidth * 0.5), -(hitPoint.Y - layoutControlCanvas.ActualHeight * 0.5) / (layoutControlCanvas.ActualHeight * 0.5));
                                            vNewHitPoint = TwoDToThreeD((p.X - layoutControlCanvas.ActualWidth * 0.5) / (layoutControlCanvas.ActualWidth * 0.5), -(p.Y - layoutControlCanvas.ActualHeight * 0.5) / (layoutControlCanvas.ActualHeight * 0.5));
                                            vRotateAxis = Vector3D.CrossProduct(vPreHitPoint, vNewHitPoint);
                                            vRotateAxis.Normalize();
                                            dRotateAngle = Vector3D.AngleBetween(vPreHitPoint, vNewHitPoint);
                                            hitPoint = p;
                                        }
                                    }

                                }
                                else if (LayoutViewModel.ActiveViewerCell.PlanTypeIns == DicomPlanes.NONE &&
                                    e.IsLeftAndRightButtonPressed())
                                {
                                    Cursor cursor = CursorSettings.CreateCursor(OperateState.Pan);
                                    (e.Source as FrameworkElement).Cursor = cursor;
                                    LayoutViewModel.Pan(move);
                                    hitPoint = p;
                                }
                                else
                                {
                                    if (e.IsRightButtonPressed())
                                    {
                                       
                                        Cursor cursor = CursorSettings.CreateCursor(OperateState.Pan);
                                        (e.Source as FrameworkElement).Cursor = cursor;
                                        LayoutViewModel.Pan(move);
                                    }
                                    else if (e.IsMiddleButtonPressed())
                                    {
                                        if (Math.Abs((p - hitPoint).Y) > double.Epsilon)
                                        {
                                            Cursor cursor = CursorSettings.CreateCursor(OperateState.Zoom);
                                            (e.Source as FrameworkElement).Cursor = cursor;
                                            LayoutViewModel.Scale(move);
                                        }
                                    }
                                    else if (e.IsLeftButtonPressed())
                                    {
                                        Cursor cursor = CursorSettings.CreateCursor(OperateState.WindowLevel);
                                        (e.Source as FrameworkElement).Cursor = cursor;
                                        LayoutViewModel.ChangeWWWL(move);
                                    }
                                    hitPoint = p;
                                }
                            }
                            break;
                        case MouseEventState.Zoom:
                            {
                                // In Zoom the right button on the 3D cell rotates, and the left
                                // button zooms as soon as the pointer moves vertically.
                                if (LayoutViewModel.ActiveViewerCell.PlanTypeIns == DicomPlanes.NONE &&
                                    e.IsRightButtonPressed())
                                {
                                   
                                    //3D转动
                                    LayoutViewControl3DViewModel layoutViewModel = (sender as FrameworkElement).DataContext as LayoutViewControl3DViewModel;
                                    if (layoutViewModel == null) return;
                                    Canvas layoutControlCanvas = LayoutViewModel.ActiveViewerCell.Host;

                                    if (move.Length > 0.001)
                                    {
                                        layoutControlCanvas.CaptureMouse();

                                        if (e.OriginalSource is Canvas || e.OriginalSource is System.Windows.Controls.Image)
                                        {
                                            Scene curScene = layoutViewModel.ViewerLayoutMgr.GetScene(layoutControlCanvas);
                                            ViewerCell viewerCell = layoutViewModel.ViewerLayoutMgr.DisplayedCells.FirstOrDefault(
                                                i => i.PlanTypeIns == DicomPlanes.NONE);
                                            if (curScene != null && viewerCell != null && viewerCell.ActiveScene == curScene)
                                            {
                                                #region 真实3D旋转方案
                                                vPreHitPoint = TwoDToThreeD((hitPoint.X - layoutControlCanvas.ActualWidth * 0.5) / (layoutControlCanvas.ActualWidth * 0.5), (hitPoint.Y - layoutControlCanvas.ActualHeight * 0.5) / (layoutControlCanvas.ActualHeight * 0.5));
                                                vNewHitPoint = TwoDToThreeD((p.X - layoutControlCanvas.ActualWidth * 0.5) / (layoutControlCanvas.ActualWidth * 0.5), (p.Y - layoutControlCanvas.ActualHeight * 0.5) / (layoutControlCanvas.ActualHeight * 0.5));
                                                vRotateAxis = Vector3D.CrossProduct(vPreHitPoint, vNewHitPoint);
                                                vRotateAxis.Normalize();
                                                dRotateAngle = Vector3D.AngleBetween(vPreHitPoint, vNewHitPoint);

                                                RotateTransform3D rotateTransformX = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), -(p.Y - hitPoint.Y) / 6.0));
                                                RotateTransform3D rotateTransformY = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), (p.X - hitPoint.X) / 6.0));
                                                Transform3DGroup transformGroup = new Transform3DGroup();
                                                transformGroup.Children.Add(rotateTransformX);
                                                transformGroup.Children.Add(rotateTransformY);

                                                renderModelRotate = transformGroup.Value;
                                                layoutViewModel.Image3D?.Rotate(
                                                    (Single)(renderModelRotate.M11),
                                                    (Single)(renderModelRotate.M12),
                                                    (Single)(renderModelRotate.M13), 0.0f,
                                                    (Single)(renderModelRotate.M21),
                                                    (Single)(renderModelRotate.M22),
                                                    (Single)(renderModelRotate.M23), 0.0f,
                                                    (Single)(renderModelRotate.M31),
                                                    (Single)(renderModelRotate.M32),
                                                    (Single)(renderModelRotate.M33), 0.0f,
                                                    0.0f, 0.0f, 0.0f, 1.0f);
                                                if (layoutViewModel.VolumeType != Volume3DType.CPR
                                                    && layoutViewModel.VolumeType != Volume3DType.MPR
                                                    && layoutViewModel.VolumeType != Volume3DType.PVR)
                                                    layoutViewModel.RefreshVolume();
                                                #endregion

                                                #region 模拟伪3D旋转方案：此方案是通过同时修改所有屏幕空间的模型来实现的，但是模拟旋转的感觉并没有3D旋转的感觉好
                                                Viewport3D vp = viewerCell.GetViewer().GetViewPort3D();
                                                ProjectionCamera projectionCamera = vp.Camera as ProjectionCamera;

                                                RotateTransform3D modelRotateTransformX = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), (p.Y - hitPoint.Y) / 6.0));
                                                RotateTransform3D modelRotateTransformY = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), (p.X - hitPoint.X) / 6.0));

                                                layoutViewModel.TransformGroup.Children.Add(modelRotateTransformX);
                                                layoutViewModel.TransformGroup.Children.Add(modelRotateTransformY);
                                                Model3DCollection models = ((vp.Children.First() as ModelVisual3D).Content as Model3DGroup).Children;
                                                GeometryModel3D gm3d = models[1] as GeometryModel3D;

                                                foreach (Model3D item in models)
                                                {
                                                    item.Transform = layoutViewModel.TransformGroup;
                                                }
                                                #endregion
                                            }
                                            vPreHitPoint = TwoDToThreeD((hitPoint.X - layoutControlCanvas.ActualWidth * 0.5) / (layoutControlCanvas.ActualWidth * 0.5), -(hitPoint.Y - layoutControlCanvas.ActualHeight * 0.5) / (layoutControlCanvas.ActualHeight * 0.5));
                                            vNewHitPoint = TwoDToThreeD((p.X - layoutControlCanvas.ActualWidth * 0.5) / (layoutControlCanvas.ActualWidth * 0.5), -(p.Y - layoutControlCanvas.ActualHeight * 0.5) / (layoutControlCanvas.ActualHeight * 0.5));
                                            vRotateAxis = Vector3D.CrossProduct(vPreHitPoint, vNewHitPoint);
                                            vRotateAxis.Normalize();
                                            dRotateAngle = Vector3D.AngleBetween(vPreHitPoint, vNewHitPoint);
                                            hitPoint = p;
                                        }
                                    }

                                }
                                else if (e.IsLeftButtonPressed())
                                {
                                    // hitPoint advances only when a zoom step was applied, so pure
                                    // horizontal motion adds up until vertical motion appears.
                                    if (Math.Abs((p - hitPoint).Y) > double.Epsilon)
                                    {
                                        Cursor cursor = CursorSettings.CreateCursor(OperateState.Zoom);
                                        (e.Source as FrameworkElement).Cursor = cursor;
                                        LayoutViewModel.Scale(move);
                                        hitPoint = p;
                                    }
                                }
                                else if (LayoutViewModel.ActiveViewerCell.PlanTypeIns == DicomPlanes.NONE &&
                                    e.IsLeftAndRightButtonPressed())
                                {
                                    Cursor cursor = CursorSettings.CreateCursor(OperateState.Pan);
                                    (e.Source as FrameworkElement).Cursor = cursor;
                                    LayoutViewModel.Pan(move);
                                    hitPoint = p;
                                }
                                else
                                {
                                    if (e.IsRightButtonPressed())
                                    {
                                        Cursor cursor = CursorSettings.CreateCursor(OperateState.Pan);
                                        (e.Source as FrameworkElement).Cursor = cursor;
                                        LayoutViewModel.Pan(move);
                                    }
                                    else if (e.IsMiddleButtonPressed())
                                    {
                                        if (Math.Abs((p - hitPoint).Y) > double.Epsilon)
                                        {
                                            Cursor cursor = CursorSettings.CreateCursor(OperateState.Zoom);
                                            (e.Source as FrameworkElement).Cursor = cursor;
                                            LayoutViewModel.Scale(move);
                                        }
                                    }
                                    else if (e.IsLeftButtonPressed())
                                    {
                                        Cursor cursor = CursorSettings.CreateCursor(OperateState.WindowLevel);
                                        (e.Source as FrameworkElement).Cursor = cursor;
                                        LayoutViewModel.ChangeWWWL(move);
                                    }
                                    hitPoint = p;
                                }
                            }
                            break;
                        case MouseEventState.Move:
                             {
                                // In Move the right button on the 3D cell rotates; the left button
                                // pans, and only when the pointer has moved vertically.
                                if (LayoutViewModel.ActiveViewerCell.PlanTypeIns == DicomPlanes.NONE &&
                                    e.IsRightButtonPressed())
                                {

                                    //3D转动
                                    LayoutViewControl3DViewModel layoutViewModel = (sender as FrameworkElement).DataContext as LayoutViewControl3DViewModel;
                                    if (layoutViewModel == null) return;
                                    Canvas layoutControlCanvas = LayoutViewModel.ActiveViewerCell.Host;

                                    if (move.Length > 0.001)
                                    {
                                        layoutControlCanvas.CaptureMouse();

                                        if (e.OriginalSource is Canvas || e.OriginalSource is System.Windows.Controls.Image)
                                        {
                                            Scene curScene = layoutViewModel.ViewerLayoutMgr.GetScene(layoutControlCanvas);
                                            ViewerCell viewerCell = layoutViewModel.ViewerLayoutMgr.DisplayedCells.FirstOrDefault(
                                                i => i.PlanTypeIns == DicomPlanes.NONE);
                                            if (curScene != null && viewerCell != null && viewerCell.ActiveScene == curScene)
                                            {
                                                #region 真实3D旋转方案
                                                vPreHitPoint = TwoDToThreeD((hitPoint.X - layoutControlCanvas.ActualWidth * 0.5) / (layoutControlCanvas.ActualWidth * 0.5), (hitPoint.Y - layoutControlCanvas.ActualHeight * 0.5) / (layoutControlCanvas.ActualHeight * 0.5));
                                                vNewHitPoint = TwoDToThreeD((p.X - layoutControlCanvas.ActualWidth * 0.5) / (layoutControlCanvas.ActualWidth * 0.5), (p.Y - layoutControlCanvas.ActualHeight * 0.5) / (layoutControlCanvas.ActualHeight * 0.5));
                                                vRotateAxis = Vector3D.CrossProduct(vPreHitPoint, vNewHitPoint);
                                                vRotateAxis.Normalize();
                                                dRotateAngle = Vector3D.AngleBetween(vPreHitPoint, vNewHitPoint);

                                                RotateTransform3D rotateTransformX = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), -(p.Y - hitPoint.Y) / 6.0));
                                                RotateTransform3D rotateTransformY = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), (p.X - hitPoint.X) / 6.0));
                                                Transform3DGroup transformGroup = new Transform3DGroup();
                                                transformGroup.Children.Add(rotateTransformX);
                                                transformGroup.Children.Add(rotateTransformY);

                                                renderModelRotate = transformGroup.Value;
                                                layoutViewModel.Image3D?.Rotate(
                                                    (Single)(renderModelRotate.M11),
                                                    (Single)(renderModelRotate.M12),
                                                    (Single)(renderModelRotate.M13), 0.0f,
                                                    (Single)(renderModelRotate.M21),
                                                    (Single)(renderModelRotate.M22),
                                                    (Single)(renderModelRotate.M23), 0.0f,
                                                    (Single)(renderModelRotate.M31),
                                                    (Single)(renderModelRotate.M32),
                                                    (Single)(renderModelRotate.M33), 0.0f,
                                                    0.0f, 0.0f, 0.0f, 1.0f);
                                                if (layoutViewModel.VolumeType != Volume3DType.CPR
                                                    && layoutViewModel.VolumeType != Volume3DType.MPR
                                                    && layoutViewModel.VolumeType != Volume3DType.PVR)
                                                    layoutViewModel.RefreshVolume();
                                                #endregion

                                                #region 模拟伪3D旋转方案：此方案是通过同时修改所有屏幕空间的模型来实现的，但是模拟旋转的感觉并没有3D旋转的感觉好
                                                Viewport3D vp = viewerCell.GetViewer().GetViewPort3D();
                                                ProjectionCamera projectionCamera = vp.Camera as ProjectionCamera;

                                                RotateTransform3D modelRotateTransformX = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), (p.Y - hitPoint.Y) / 6.0));
                                                RotateTransform3D modelRotateTransformY = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), (p.X - hitPoint.X) / 6.0));

                                                layoutViewModel.TransformGroup.Children.Add(modelRotateTransformX);
                                                layoutViewModel.TransformGroup.Children.Add(modelRotateTransformY);
                                                Model3DCollection models = ((vp.Children.First() as ModelVisual3D).Content as Model3DGroup).Children;
                                                GeometryModel3D gm3d = models[1] as GeometryModel3D;

                                                foreach (Model3D item in models)
                                                {
                                                    item.Transform = layoutViewModel.TransformGroup;
                                                }
                                                #endregion
                                            }
                                            vPreHitPoint = TwoDToThreeD((hitPoint.X - layoutControlCanvas.ActualWidth * 0.5) / (layoutControlCanvas.ActualWidth * 0.5), -(hitPoint.Y - layoutControlCanvas.ActualHeight * 0.5) / (layoutControlCanvas.ActualHeight * 0.5));
                                            vNewHitPoint = TwoDToThreeD((p.X - layoutControlCanvas.ActualWidth * 0.5) / (layoutControlCanvas.ActualWidth * 0.5), -(p.Y - layoutControlCanvas.ActualHeight * 0.5) / (layoutControlCanvas.ActualHeight * 0.5));
                                            vRotateAxis = Vector3D.CrossProduct(vPreHitPoint, vNewHitPoint);
                                            vRotateAxis.Normalize();
                                            dRotateAngle = Vector3D.AngleBetween(vPreHitPoint, vNewHitPoint);
                                            hitPoint = p;
                                        }
                                    }

                                }
                                else if (e.IsLeftButtonPressed())
                                {
                                    if (Math.Abs((p - hitPoint).Y) > double.Epsilon)
                                    {
                                        Cursor cursor = CursorSettings.CreateCursor(OperateState.Pan);
                                        (e.Source as FrameworkElement).Cursor = cursor;
                                        // Pans by the full delta, horizontal part included, once
                                        // the vertical check has passed.
                                        LayoutViewModel.Pan(move);
                                        hitPoint = p;
                                    }
                                }
                                else if (LayoutViewModel.ActiveViewerCell.PlanTypeIns == DicomPlanes.NONE &&
                                    e.IsLeftAndRightButtonPressed())
                                {
                                    Cursor cursor = CursorSettings.CreateCursor(OperateState.Pan);
                                    (e.Source as FrameworkElement).Cursor = cursor;
                                    LayoutViewModel.Pan(move);
                                    hitPoint = p;
                                }
                                else
                                {
                                    if (e.IsRightButtonPressed())
                                    {
                                        Cursor cursor = CursorSettings.CreateCursor(OperateState.Pan);
                                        (e.Source as FrameworkElement).Cursor = cursor;
                                        LayoutViewModel.Pan(move);
                                    }
                                    else if (e.IsMiddleButtonPressed())
                                    {
                                        if (Math.Abs((p - hitPoint).Y) > double.Epsilon)
                                        {
                                            Cursor cursor = CursorSettings.CreateCursor(OperateState.Zoom);
                                            (e.Source as FrameworkElement).Cursor = cursor;
                                            LayoutViewModel.Scale(move);
                                        }
                                    }
                                    else if (e.IsLeftButtonPressed())
                                    {
                                        Cursor cursor = CursorSettings.CreateCursor(OperateState.WindowLevel);
                                        (e.Source as FrameworkElement).Cursor = cursor;
                                        LayoutViewModel.ChangeWWWL(move);
                                    }
                                    hitPoint = p;
                                }
                            }
                            break;
                        // While this state is active a drag changes nothing here.
                        case MouseEventState.MouseModeDroping:
                            break;
                        default:
                            break;
                    }
                }
                // Every move is marked handled, drag or not, so it does not bubble further.
                e.Handled = true;
            }
            catch (Exception ex)
            {
                Logger logger = LogManager.GetLogger("Reviewer");
                logger.Error(ex.ToString());
                CustomMessageBox messageBox = new CustomMessageBox();
                messageBox.ShowMessageBox(Application.Current.MainWindow, "鼠标操作失败！",
                    TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LayoutView_AutoAdjustMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // Handles the left button alone: WWWL, Zoom and Move apply the change since the
                // previous event, other states do nothing, and hitPoint still advances.
                Point p = e.GetPosition(sender as IInputElement);
                Vector move = p - hitPoint;
                if (e.LeftButton == MouseButtonState.Pressed &&
                    e.RightButton == MouseButtonState.Released &&
                    e.MiddleButton == MouseButtonState.Released)
                {
                    switch (_mouseEventState)
                    {
                        case MouseEventState.WWWL:
                            {
                                Cursor cursor = CursorSettings.CreateCursor(OperateState.WindowLevel);
                                (e.Source as FrameworkElement).Cursor = cursor;
                                LayoutViewModel.ChangeWWWL(move);
                            }
                            break;
                        case MouseEventState.Zoom:
                            {
                                if (Math.Abs((p - hitPoint).Y) > double.Epsilon)
                                {
                                    Cursor cursor = CursorSettings.CreateCursor(OperateState.Zoom);
                                    (e.Source as FrameworkElement).Cursor = cursor;
                                    LayoutViewModel.Scale(move);
                                }
                            }
                            break;
                        case MouseEventState.Move:
                            {
                                Cursor cursor = CursorSettings.CreateCursor(OperateState.Pan);
                                (e.Source as FrameworkElement).Cursor = cursor;
                                LayoutViewModel.Pan(move);
                            }
                            break;
                        default:
                            break;
                    }
                    hitPoint = p;
                }
            }
            catch (Exception ex)
            {
                Logger logger = LogManager.GetLogger("Reviewer");
                logger.Error(ex.ToString());
                CustomMessageBox messageBox = new CustomMessageBox();
                messageBox.ShowMessageBox(Application.Current.MainWindow, "鼠标操作失败！",
                    TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #region 响应底部按钮命令
        /// <summary>
        /// 更新鼠标响应状态
        /// </summary>
        /// <param name="state"></param>
        public void UpdateMouseEventState(object param, MouseEventState state)
        {
            // Mask drawing is switched off first, then the state is stored, then every drag
            // handler detached. Removing a handler that is not attached does nothing, so
            // afterwards each handler is attached at most once.
            CanDrawMask = false;
            _mouseEventState = state;
            LayoutViewModel.LayoutView.MouseMove -= LayoutView_MouseMove;
            LayoutViewModel.LayoutView.MouseDown -= LayoutView_MouseDown;
            LayoutViewModel.LayoutView.MouseUp-= LayoutView_MouseUp;
            LayoutViewModel.LayoutView.MouseMove -= LayoutView_AutoAdjustMouseMove;

            // The scene manager is reset to Default before the new state is handed out, so no
            // earlier ROI tool stays active in it.
            LayoutViewModel.ViewerSceneMgr.UpdateMouseEventState(MouseEventState.Default);
            
            switch (state)
            {
                case MouseEventState.Default:
                case MouseEventState.Rotate:
                case MouseEventState.WWWL:
                case MouseEventState.Zoom:
                case MouseEventState.Move:
                    // A null param means the call came from code or from a navigation tool
                    // (rotate, window, zoom, pan). Here this view model handles the drag itself,
                    // so the three drag handlers are reattached. A non-null command parameter
                    // hands the state to the ROI layer instead and leaves these handlers detached.
                    // In that case hitDown is never set and the drag code in
                    // LayoutView_MouseMove stays idle.
                    if (param == null) //非测量类型，需要手动控制停止操作
                    {
                        LayoutViewModel.ViewerSceneMgr.StopImageOperation();

                        //重新指定操作区上的事件
                        LayoutViewModel.LayoutView.MouseDown += LayoutView_MouseDown;
                        LayoutViewModel.LayoutView.MouseUp += LayoutView_MouseUp;
                        LayoutViewModel.LayoutView.MouseMove += LayoutView_MouseMove;
                    }
                    else
                    {
                        LayoutViewModel.UpdateRoiOperation(state);
                    }
                    break;
                default:
                    // Measurement and drawing states, DefaultPVR and Normal all go to the ROI
                    // layer, and the drag handlers stay detached.
                    LayoutViewModel.UpdateRoiOperation(state);
                    break;
            }
        }

        public void ResetButtonSelectState()
        {
            // Only the ROI display flag is reset; toolbar checks are left as they are.
            this.RoiShow = false;
        }

        private async void SaveDicom()
        {
            // Saves the active view as a DICOM series into a new folder under ../data/batch_data
            // named by a fresh series UID, imports it, and deletes the folder in finally. Finally
            // also runs after a cancelled dialog.
            var messagebox = new CustomMessageBox();
            Window wnd = new Window();
            wnd.AllowsTransparency = true;
            wnd.WindowStyle = WindowStyle.None;
            wnd.Background = Brushes.Transparent;
            wnd.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            System.Windows.Controls.ProgressBar pb = new System.Windows.Controls.ProgressBar();
            pb.Width = 500;
            pb.Height = 35;
            pb.IsIndeterminate = true;
            wnd.Content = pb;

            #region 创建批处理界面

            //获取批处理的界面
            BatchSetting BSView = new BatchSetting();
            BatchSettingViewModel BSVM = new BatchSettingViewModel(BSView); ;
            BSView.DataContext = BSVM;
            // The number is taken and incremented before the dialog even if it is then cancelled,
            // and here it is not compared with the study's existing series numbers.
            BSVM.SeriseNumber = gBSSeriseNumber++.ToString();
            #endregion
            // Series UID and base SOP UID are generated once per save; batch frames derive their
            // SOP UIDs from the base one.
            string seriesInstanceUID = DicomUID.Generate().UID;
            string sopInstanceUID = DicomUID.Generate().UID;
            string absPath = Path.GetFullPath(Directory.GetCurrentDirectory() + "/../data/batch_data/" + seriesInstanceUID + "/");
            Directory.CreateDirectory(absPath);
            try
            {
                // Before any mouse-up the main layout is used, as SaveImage does.
                if (_curLayoutViewModel == null)
                {
                    _curLayoutViewModel = LayoutViewModel;
                }
                // Running sum of the per-frame steps; used after the batch to turn the model back.
                double ang = 0;//累积旋转角
                // The 3D cell gets the rotating batch for None, MIP, MinIP and SSD and a single
                // frame for other types. A planar cell always gets one frame, with window values.
                if (_curLayoutViewModel.ActiveViewerCell.PlanTypeIns == DicomPlanes.NONE)
                {
                    if (!(_curLayoutViewModel.VolumeType != Volume3DType.None
                     && _curLayoutViewModel.VolumeType != Volume3DType.MIP
                     && _curLayoutViewModel.VolumeType != Volume3DType.MinIP)
                     || _curLayoutViewModel.VolumeType == Volume3DType.SSD)
                    {
                        BSVM.IsRotateVR = Visibility.Visible;
                        BSView.ShowDialog();
                        if (BSVM.IsSaved == false)
                            return;

                        wnd.Show();

                        await Task.Run(() =>
                        { 
                            // Frame j turns by Angle degrees, except frame 0, which is taken
                            // unrotated. ImageCount 4 and Angle 10 give steps 0, 10, 10, 10, and
                            // ang ends at 30.
                            for (int j = 0; j < Int32.Parse(BSVM.ImageCount); j++)
                            {
                                double thisAng = Double.Parse(BSVM.Angle);//第一次旋转为0
                                if (j == 0)
                                    thisAng = 0;

                                ang += thisAng;//计算累积旋转角度
                                
                                RotateTransform3D rotateTransformY = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), thisAng));
                                Transform3DGroup transformGroup = new Transform3DGroup();
                               
                                transformGroup.Children.Add(rotateTransformY);
                                renderModelRotate = transformGroup.Value;
                                _curLayoutViewModel.Image3D?.Rotate((Single)(renderModelRotate.M11),
                                    (Single)(renderModelRotate.M12),
                                    (Single)(renderModelRotate.M13), 0.0f,
                                    (Single)(renderModelRotate.M21),
                                    (Single)(renderModelRotate.M22),
                                    (Single)(renderModelRotate.M23), 0.0f,
                                    (Single)(renderModelRotate.M31),
                                    (Single)(renderModelRotate.M32),
                                    (Single)(renderModelRotate.M33), 0.0f,
                                    0.0f, 0.0f, 0.0f, 1.0f);
                                // Rendering and the dataset update must run on the UI thread, so
                                // the worker waits here for each frame.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    //3D数据准备好，开始绘制
                                    _curLayoutViewModel.RefreshVolume();
                                    _curLayoutViewModel.UpdateDataSet();
                                });
                                //获取现在的dataset
                                DicomDataset dataset = _curLayoutViewModel.ActiveViewerCell.ActiveScene.SceneObjList.OfType<SceneImg>().FirstOrDefault().GetCopyDataset();
                                // A frame without a dataset is reported and skipped; later frames
                                // keep their own numbers.
                                if (dataset == null)
                                {
                                    System.Windows.MessageBox.Show("dataset == null");
                                    continue;
                                }
                                // Frames are marked as three-sample RGB, and the geometry, spacing
                                // and window tags of the source slice are dropped.
                                dataset.AddOrUpdate(DicomVR.US, DicomTag.SamplesPerPixel, (ushort)3);
                                dataset.AddOrUpdate(DicomVR.CS, DicomTag.PhotometricInterpretation, "RGB");
                                dataset.Remove(DicomTag.SliceThickness);
                                dataset.Remove(DicomTag.PatientPosition);
                                dataset.Remove(DicomTag.ImagePositionPatient);
                                dataset.Remove(DicomTag.ImageOrientationPatient);
                                dataset.Remove(DicomTag.SliceLocation);
                                dataset.Remove(DicomTag.PixelSpacing);
                                dataset.Remove(DicomTag.WindowCenter);
                                dataset.Remove(DicomTag.WindowWidth);
                                dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, seriesInstanceUID);
                                // The last four characters of the base UID are replaced by j
                                // padded to four digits; j = 7 gives ...0007. The files are named
                                // by these UIDs.
                                string frameSopInstanceUID = sopInstanceUID.Remove(sopInstanceUID.Length - 4) + j.ToString("0000");//修改SOPINSTANCEUID末四位为j
                                dataset.AddOrUpdate(DicomTag.SOPInstanceUID, frameSopInstanceUID);
                                dataset.AddOrUpdate(DicomTag.SeriesNumber, BSVM.SeriseNumber);
                                // Instance numbers start at 1, one ahead of the loop index.
                                dataset.AddOrUpdate(DicomTag.InstanceNumber, (j + 1).ToString());
                                // The private tag receives the image count as an unsigned short;
                                // UInt16.Parse throws for counts above 65535.
                                dataset.AddOrUpdate(DicomVR.US, new DicomTag(0x1011, 0x0008), UInt16.Parse(BSVM.ImageCount));
                                if (!String.IsNullOrEmpty(BSVM.SeriseComment))
                                    dataset.AddOrUpdate(DicomTag.SeriesDescription, BSVM.SeriseComment);
                                DicomFile dicomFile = new DicomFile(dataset);
                          
                                Directory.CreateDirectory(absPath);
                                dicomFile.Save(absPath + frameSopInstanceUID + ".dcm");
                            }//完成batch
                             //还原体数据
                            Application.Current.Dispatcher.Invoke(() =>
                            { 
                                // The model is turned back by -ang, the sum of all steps (-30
                                // after the example above), and re-rendered.
                                RotateTransform3D rotateTransformY = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), -ang));
                                Transform3DGroup transformGroup = new Transform3DGroup();
                                transformGroup.Children.Add(rotateTransformY);
                                renderModelRotate = transformGroup.Value;

                                _curLayoutViewModel.Image3D?.Rotate((Single)(renderModelRotate.M11),
                                (Single)(renderModelRotate.M12),
                                (Single)(renderModelRotate.M13), 0.0f,
                                (Single)(renderModelRotate.M21),
                                (Single)(renderModelRotate.M22),
                                (Single)(renderModelRotate.M23), 0.0f,
                                (Single)(renderModelRotate.M31),
                                (Single)(renderModelRotate.M32),
                                (Single)(renderModelRotate.M33), 0.0f,
                                0.0f, 0.0f, 0.0f, 1.0f);
                                _curLayoutViewModel.RefreshVolume();
                            });
                        });
                    }
                    else
                    {
                        BSView.ShowDialog();
                        if (BSVM.IsSaved == false)
                            return;

                        // A 3D cell of any other type is saved as one frame without the rotation
                        // batch and without the private count tag.
                        DicomDataset dataset = _curLayoutViewModel.ActiveViewerCell.ActiveScene.SceneObjList.OfType<SceneImg>().FirstOrDefault().GetCopyDataset();
                        dataset.Remove(DicomTag.SliceThickness);
                        dataset.Remove(DicomTag.PatientPosition);
                        dataset.Remove(DicomTag.ImagePositionPatient);
                        dataset.Remove(DicomTag.ImageOrientationPatient);
                        dataset.Remove(DicomTag.SliceLocation);
                        dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, seriesInstanceUID);
                        dataset.AddOrUpdate(DicomTag.SOPInstanceUID, sopInstanceUID);
                        dataset.AddOrUpdate(DicomTag.SeriesNumber, BSVM.SeriseNumber);
                        dataset.AddOrUpdate(DicomTag.SeriesDescription, BSVM.SeriseComment);
                        DicomFile dicomFile = new DicomFile(dataset);
                        dicomFile.Save(absPath + sopInstanceUID + ".dcm");
                    }
                }
                else
                {
                    BSView.ShowDialog();
                    if (BSVM.IsSaved == false)
                        return;

                    DicomDataset dataset = _curLayoutViewModel.ActiveViewerCell.ActiveScene.SceneObjList.OfType<SceneImg>().FirstOrDefault().GetCopyDataset();
                    dataset.Remove(DicomTag.SliceThickness);
                    dataset.Remove(DicomTag.PatientPosition);
                    dataset.Remove(DicomTag.ImagePositionPatient);
                    dataset.Remove(DicomTag.ImageOrientationPatient);
                    dataset.Remove(DicomTag.SliceLocation);
                    dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, seriesInstanceUID);
                    dataset.AddOrUpdate(DicomTag.SOPInstanceUID, sopInstanceUID);
                    dataset.AddOrUpdate(DicomTag.SeriesNumber, BSVM.SeriseNumber);
                    dataset.AddOrUpdate(DicomTag.SeriesDescription, BSVM.SeriseComment);
                    dataset.AddOrUpdate(DicomVR.US, new DicomTag(0x1011, 0x0008), (ushort)1);//imagecount=1
                    // Window centre and width come from the scene at index 1 of the main layout's
                    // scene manager, whichever cell is active, so that collection needs at least
                    // two scenes.
                    dataset.AddOrUpdate(DicomTag.WindowCenter, this.LayoutViewModel.ViewerSceneMgr.SceneCollection[1].WindowLevel.ToString());
                    dataset.AddOrUpdate(DicomTag.WindowWidth, this.LayoutViewModel.ViewerSceneMgr.SceneCollection[1].WindowWidth.ToString());
                    DicomFile dicomFile = new DicomFile(dataset);
                    dicomFile.Save(absPath + sopInstanceUID + ".dcm");
                }
                if (_container != null)
                {//当DICOM保存成功后，将dcm文件导入database
                    IDicomMedia media = _container.Resolve<IDicomMedia>();
                    // Importing copies the files into the local store, so the temporary folder can
                    // be deleted in finally.
                    await media.ImportFromDirectoryAsync(new DirectoryInfo(absPath));
                }

                // Reached on every successful path, including the single-frame ones where the
                // window was never shown.
                wnd?.Close();
                messagebox.ShowMessageBox(Application.Current.MainWindow,TranslationManager.Instance.TranslationProvider.Translate("SaveSuccessKey").ToString(),
                    TranslationManager.Instance.TranslationProvider.Translate("TipsKey").ToString(),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Logger logger = LogManager.GetLogger("Reviewer");
                logger.Error(ex.ToString());
                // A batch that failed after the progress window was shown closes it here.
                if (wnd.IsVisible)
                    wnd.Close();
                messagebox.ShowMessageBox(Application.Current.MainWindow, "保存图像！",
                    TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                //临时保存的文件只是用来获取传入model，现在不需要了，应该删除
                if (Directory.Exists(absPath))
                {
                    var files = Directory.GetFileSystemEntries(absPath);
                    foreach (var file in files)
                    {
                        File.Delete(file);
                    }
                    Directory.Delete(absPath);
                }
            }
        }

        private async void SaveImage()
        {
            var messagebox = new CustomMessageBox();
            try
            {
                // ActiveViewer is checked only when falling back to LayoutViewModel; a layout set
                // by a mouse-up is used without this check.
                if (_curLayoutViewModel == null)
                {
                    _curLayoutViewModel = LayoutViewModel;

                    if (_curLayoutViewModel.ActiveViewer == null)
                    {
                        messagebox.ShowMessageBox(Application.Current.MainWindow, 
                            TranslationManager.Instance.TranslationProvider.Translate("ImageNotSelectedTipKey").ToString(),
                            TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(),
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                System.Windows.Forms.SaveFileDialog sfDlg = new System.Windows.Forms.SaveFileDialog();
                sfDlg.Title = TranslationManager.Instance.TranslationProvider.Translate("SaveImageAsKey").ToString();
                sfDlg.Filter = "JPEG|*.jpeg|BMP|*.bmp|PNG|*.png|GIF|*.gif|TIFF|*.tif";
                // Default name is a timestamp to the second; the user may change it.
                sfDlg.FileName = DateTime.Now.ToString("yyyyMMddHHmmss");

                if (sfDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The extension picks the encoder: ".png" splits into "" and "png", and "png"
                    // is passed on.
                    var saveType = Path.GetExtension(sfDlg.FileName).Split('.')[1];
                    // The drawing canvas is rendered at the viewer's actual size, cut to whole
                    // pixels.
                    ImageHelper.SaveUIAsPicture(_curLayoutViewModel.ActiveViewer.DrawingAreaCanvas, (int)_curLayoutViewModel.ActiveViewer.ActualWidth, (int)_curLayoutViewModel.ActiveViewer.ActualHeight, saveType, sfDlg.FileName);

                    messagebox.ShowMessageBox(Application.Current.MainWindow, TranslationManager.Instance.TranslationProvider.Translate("SaveSuccessKey").ToString(),
                        TranslationManager.Instance.TranslationProvider.Translate("TipsKey").ToString(),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Logger logger = LogManager.GetLogger("Reviewer");
                logger.Error(ex.ToString());
                messagebox.ShowMessageBox(Application.Current.MainWindow, "保存图像！",
                     TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(),
                     MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 显示或隐藏中线
        /// </summary>
        private void HideOrShowControlLine()
        {
            // The layout keeps the visibility state and flips it.
            LayoutViewModel.ShowOrHideCenterLines();
        }

        /// <summary>
        /// 显示或隐藏四角上的信息
        /// </summary>
        private void HideOrShowCornerInfo()
        {
            // The table-scale flag selects the corner info in the layout's shared show/hide call.
            LayoutViewModel.ShowOrHideCornerInfo(ClickEventState.ShowOrHideTabelScaleInfo);
        }

        /// <summary>
        ///  显示或隐藏四边上的标尺
        /// </summary>
        private void HideOrShowSideScale()
        {
            // Same layout call as the corner info, with the line-scale flag.
            LayoutViewModel.ShowOrHideCornerInfo(ClickEventState.ShowOrHideLineScaleInfo);
        }

        public void ChangeWindowing(double windowWidth, double windowLevel)
        {
            // Passed straight to the layout's main view, not to the layout chosen by the last
            // mouse-up.
            LayoutViewModel.ChangeWindowing(windowWidth, windowLevel);
        }

        private void ShowDefaultOrientation()
        {
            // Also selects the first preset, which applies its window values again through
            // ApplyPreset.
            LayoutViewModel.ShowDefaultOrientation();
            SelectWWWL = WWWLSource3[0];
        }

        private void SaveFiles4Report()
        {
            var messagebox = new CustomMessageBox();
            try
            {
                // Scenes the layout reports as selected; with none, only a warning is shown.
                var selectedScenes = LayoutViewModel.GetSelectedScenes();
                if (selectedScenes.Count() != 0)
                {
                    // SavePictureOf reports its own failures and does not rethrow; it leaves
                    // _patientInfo null after one, and then nothing is uploaded or called saved.
                    SavePictureOf(selectedScenes);
                    if (_patientInfo == null)
                        return;
                    // Upload to the web report happens only when the report workstation mode is
                    // on; the local save has already been done.
                    if (CommonDefine.Instance.IsReportWS)
                    {
                        SendImage2WebReport();
                    }
                    messagebox.ShowMessageBox(Application.Current.MainWindow, 
                        TranslationManager.Instance.TranslationProvider.Translate("SaveSuccessKey").ToString(),
                        TranslationManager.Instance.TranslationProvider.Translate("TipsKey").ToString(),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    messagebox.ShowMessageBox(Application.Current.MainWindow,
                        TranslationManager.Instance.TranslationProvider.Translate("ImageNotSelectedTipKey").ToString(),
                        TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                Logger logger = LogManager.GetLogger("Reviewer");
                logger.Error(ex.ToString());
                messagebox.ShowMessageBox(Application.Current.MainWindow, "加载到浏览视图失败！",
                    TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void SendImage2WebReport()
        {
            // Takes the first file of the first folder in the web report temp folder.
            // CopyImageFileToReportTemp empties that folder on each copy, so with several scenes
            // only the last one copied is uploaded.
            DirectoryInfo dir = new DirectoryInfo(FilePaths.TempImageFolderForWebReport);
            String localfile =
                dir.GetDirectories().FirstOrDefault().GetFiles().FirstOrDefault().FullName;
            SFTPHelper sftph = new SFTPHelper();
            sftph.UploadFile(localfile);//病人影像上传成功
            JsonData json_data = new JsonData();
            // The JSON body carries the remote path set by the uploader and the web report user
            // id.
            json_data["image_url"] = sftph.remotefilepath;
            json_data["id"]= CommonDefine.Instance.GetWebReportUserID();
            string json_data_result = json_data.ToJson();
            // The notify address is the submit address with "recieveStudyInfo" replaced by
            // "receiveImageUrl".
            String url_receiveImageUrl = sftph.reportSubmitURL.Replace("recieveStudyInfo", "receiveImageUrl");//各端口均会接收到通知
            Post4SaveImage(url_receiveImageUrl, json_data_result);
        }

        public static void Post4SaveImage(string url, string json_data_result)
        {
            string responseText = "";
            // Posts the JSON as UTF-8 with an exact Content-Length and reads the reply to its end;
            // GetResponse throws WebException for error status codes.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            byte[] requestBytes = Encoding.UTF8.GetBytes(json_data_result);
            request.ContentLength = requestBytes.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(requestBytes, 0, requestBytes.Length);
                stream.Close();
            }
            // 读取返回值
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            Stream responseStream = response.GetResponseStream();
            using (StreamReader sr = new StreamReader(responseStream, Encoding.UTF8))
            {
                responseText = sr.ReadToEnd();
            }
        }

        /// <summary>
        /// 保存为图片作为webreport所用的数据集
        /// </summary>
        /// <param name="scenes"></param>
        private void SavePictureOf(IEnumerable<Scene> scenes)
        {
            // The patient record is built from the first scene's dataset. Each scene shown in a
            // main-layout cell is then rendered to a bitmap, saved for that patient, and the
            // newest .bmp in the patient folder is copied to the web report folder.
            try
            {
                SceneImg img = scenes.First().GetSceneImage();
                _patientInfo = _reportTemp.CreatePatientInfo(img.GetCopyDataset());
                foreach (var item in scenes)
                { 
                    var cell = LayoutViewModel.ViewerLayoutMgr.DisplayedCells.FirstOrDefault(cell1 => cell1.ActiveScene == item);

                    // Scenes not shown in any cell of the main layout are skipped.
                    if (cell == null) continue;
                    ViewerControl viewer = cell.GetViewer();

                    // The size comes from the canvas's Width and Height properties, not its actual
                    // size.
                    RenderTargetBitmap image = ImageHelper.ToBitmap(viewer, (int)viewer.DrawingAreaCanvas.Width, (int)viewer.DrawingAreaCanvas.Height);
                    _reportTemp.SavePictureForPaitent(image, _patientInfo.UID, "bmp", null);
                    // The newest file by creation time is taken as the one just saved.
                    FileTimeInfo latestFile = GetLatestFileTimeInfo(FilePaths.TempImageFolderForReport + @"\" + _patientInfo.UID, ".bmp");
                    CopyImageFileToReportTemp(_patientInfo.UID, latestFile.FileName);
                }
            }
            catch (Exception ex)
            {
                _patientInfo = null;
                Logger logger = LogManager.GetLogger("Reviewer");
                logger.Error(ex.ToString());
                CustomMessageBox messageBox = new CustomMessageBox();
                messageBox.ShowMessageBox(Application.Current.MainWindow, "保存图像失败！",
                    TranslationManager.Instance.TranslationProvider.Translate("WarningKey").ToString(),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 图像的拷贝，用于webreport发送
        /// </summary>
        /// <param name="patientUID"></param>
        /// <param name="fileName"></param>
        public void CopyImageFileToReportTemp(String patientUID, String fileName)
        {
            //删除旧文件
            String tempPath = FilePaths.TempImageFolderForWebReport+ "\\" + patientUID + "\\";
            // Empties the whole web report folder, files and subfolders, before copying, so it
            // holds only the latest file; an existing target is overwritten.
            if (Directory.Exists(FilePaths.TempImageFolderForWebReport))
            {
                DirectoryInfo di = new DirectoryInfo(FilePaths.TempImageFolderForWebReport);
                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }
                foreach (DirectoryInfo subDir in di.GetDirectories())
                {
                    subDir.Delete(true);
                }
            }
            //创建新文件夹
            Directory.CreateDirectory(tempPath);
            string reportTimePath = tempPath + Path.GetFileName(fileName);
            File.Copy(fileName, reportTimePath, true);
        }
        /// <summary>
        /// 获取创建时间最新的文件名
        /// </summary>
        /// <param name="dir">文件夹路径</param>
        /// <param name="ext">文件扩展名</param>
        /// <returns></returns>
        private static FileTimeInfo GetLatestFileTimeInfo(string dir, string ext)
        {
            // The extension compare ignores case and needs the leading dot, so ".bmp" matches
            // "A.BMP". Sorting by creation time and taking the last gives the newest file; no
            // match gives null, and the directory must exist.
            List<FileTimeInfo> fileTimeInfos = new List<FileTimeInfo>();
            DirectoryInfo di = new DirectoryInfo(dir);

            foreach (FileInfo fi in di.GetFiles())
            {
                if (fi.Extension.ToUpper() == ext.ToUpper())
                {
                    fileTimeInfos.Add(new FileTimeInfo { FileName = fi.FullName, FileCreateTime = fi.CreationTime });
                }
            }

            var sortResult = fileTimeInfos.OrderBy(x => { return x.FileCreateTime; });
            return sortResult.LastOrDefault();
        }
        #endregion
        #region 窗宽窗位

        public WWWLModel SelectWWWL
        {
            get { return selectWWWL; }
            set
            {
                
                // Null is ignored. Any other value is applied, even the one already selected, so
                // choosing the same preset again re-applies it.
                if (value != null)
                {
                    selectWWWL = value;
                    RaisePropertyChanged("SelectWWWL");
                    ApplyPreset(selectWWWL);
                }
            }
        }

        private void ApplyPreset(WWWLModel wwwlmodel)
        {
            // Closed while the preset editor is open. The reload after the dialog selects the
            // first entry, and that nested call does nothing.
            if (_canChangeWwwl)
            {
                // An entry for which IsSetting() is true opens the preset editor instead of
                // applying window values.
                if (wwwlmodel.IsSetting())
                {
                    _canChangeWwwl = false;
                    PresetWWWL WWWLWindow = new PresetWWWL()
                    {
                        Owner = System.Windows.Application.Current.MainWindow
                    };
                    // The editor gets a copy of the current list, so edits reach this view model
                    // only through the reload below.
                    WWWLViewModel WWWLVM = new WWWLViewModel(WWWLWindow, new ObservableCollection<WWWLModel>(WWWLSource3), WWWLWindow, _defaultWindowRepository);
                    WWWLWindow.DataContext = WWWLVM;

                    WWWLWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    WWWLWindow.ShowDialog();

                    // The cache is dropped so LoadWindows fetches the presets again, edits
                    // included.
                    m_WWWLModelList = null;
                    LoadWindows();
                    _canChangeWwwl = true;
                }
                else
                {
                    if (_curLayoutViewModel == null)
                    {
                        _curLayoutViewModel = LayoutViewModel;
                    }
                    // WW and WL are stored as strings and parsed with the current culture.
                    _curLayoutViewModel.ResetWindowing(double.Parse(wwwlmodel.WW), double.Parse(wwwlmodel.WL));
                }
            }

        }
        public void LoadWindows()
        {
            // Clears and refills the shown list, fetching presets only when the cache is empty.
            WWWLSource3.Clear();

            if (m_WWWLModelList == null)
            {
                SaveDefaultWWWL();
            }

            foreach (WWWLModel item in m_WWWLModelList)
            {
                WWWLSource3.Add(item);
            }
            // Selecting the first entry applies it; the repository must return at least one
            // preset.
            SelectWWWL = WWWLSource3[0];
        }

        public void SaveDefaultWWWL()
        {
            // Fetches the presets and overwrites the first one's WW and WL with the default
            // fields, which read "NaN" if never set.
            m_WWWLModelList = _defaultWindowRepository.GetDefaultWindows();
            if (m_WWWLModelList.Count() > 0)
            {
                m_WWWLModelList.ElementAt(0).WW = m_dDefaultWW.ToString();
                m_WWWLModelList.ElementAt(0).WL = m_dDefaultWL.ToString();
            }
        }

        /// <summary>
        /// 通过窗口的按键按下事件实现窗宽窗位预置
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void MainGrid3D_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Only F1 to F12 are taken. The preset is matched by the key's
                // name, such as "F5". F10 comes as Key.System, with the key in SystemKey.
                Key key = e.Key == Key.System ? e.SystemKey : e.Key;
                if (key >= Key.F1 && key <= Key.F12)
                {
                    WWWLModel model = null;
                    try
                    {
                        // First throws when no preset has that key, and the catch turns that into
                        // a silent return.
                        model = m_WWWLModelList.First(s => s.ShortcutKey == key.ToString());
                    }
                    catch
                    {
                        return;
                    }
                    if (model == null)
                        return;
                    
                    // Goes through SelectWWWL, so the preset is applied like a choice from the
                    // list.
                    SelectWWWL = model;
                }
            }
            catch (Exception ex)
            {
                Logger logger = LogManager.GetLogger("Reviewer");
                logger.Error(ex.ToString());
                CustomMessageBox messageBox = new CustomMessageBox();
                messageBox.ShowMessageBox(Application.Current.MainWindow, "快捷设置窗宽窗位失败",
                     TranslationManager.Instance.TranslationProvider.Translate("InformationKey").ToString(),
                     MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        #endregion
    }
}
