/*
 * Binds one viewer control's drawing canvas to a scene. Attach clears the canvas, attaches each
 * scene object to it and remembers the scene as ActiveScene. UpdateZoomRatioInfo later reads
 * ActiveScene to push zoom and pixel-length figures to the control's information and ruler views.
 * The cell also owns an interactor manager whose current interactor is set against the same
 * canvas, and it holds the plane type chosen for point selection.
 */
using System.Windows;
using System.Windows.Controls;
using MelveVanRenderer;
using ViewerControlLayout.Interactors;
using ViewerControlLayout.Views;
using ViewerControlLayout.ViewModels;

namespace ViewerControlLayout.ROIModels
{
    public class FusionViewerCell
    {
        #region Fields
        /// <summary>
        /// Source of the Host canvas and of the information and ruler views.
        /// </summary>
        private FusionViewerControl _viewerControl;

        #endregion Fields

        public FusionViewerCell(FusionViewerControl viewerControl)
        {
            //for select
            PlanTypeIns = DicomPlanes.None;
            // Must be assigned before the next call: Host reads _viewerControl.DrawingArea, so
            // reading Host any earlier would throw.
            _viewerControl = viewerControl;
            ViewerInteractors = new FusionInteractorMgr();
            ViewerInteractors.SetCurrentInteractor(FusionInteractorMgr.InteractorType.IT_DEFAULT, Host);
        }

        #region Interface

        /// <summary>
        /// 获取视口控制
        /// </summary>
        public FusionViewerControl ViewerControl
        {
            get { return _viewerControl; }
        }

        /// <summary>
        /// 关联的活动场景指针
        /// </summary>
        public FusionScene ActiveScene { get; private set; }

        /// <summary>
        /// 交互管理器
        /// </summary>
        public FusionInteractorMgr ViewerInteractors { get; private set; }

        /// <summary>
        /// 平面重建的平面类型
        /// </summary>
        public DicomPlanes PlanTypeIns { get; private set; }

        /// <summary>
        /// 关联的控件
        /// </summary>
        public Canvas Host { get { return _viewerControl.DrawingArea; } }

        /// <summary>
        /// 获取视口大小
        /// </summary>
        /// <returns></returns>
        public Vector GetViewPort()
        {
            // Width is the rendered ActualWidth, while height is the Height property as set, which
            // is NaN in WPF if it was never set.
            return new Vector(Host.ActualWidth, Host.Height);
        }

        /// <summary>
        /// 挂接显示
        /// </summary>
        /// <param name="scene"></param>
        public void Attach(FusionScene scene)
        {
            // Clearing first removes the visuals of any earlier scene; a null scene leaves the
            // canvas empty and sets ActiveScene to null.
            Host.Children.Clear();
            if (scene != null)
            {
                foreach (var sceneObj in scene.SceneObjList)
                {
                    sceneObj.AttachTo(Host);
                }
            }

            ActiveScene = scene;
        }

        /// <summary>
        /// Draws the same way as Attach but leaves ActiveScene unchanged, so zoom updates still
        /// refer to the scene attached before.
        /// </summary>
        public void AttachScene(FusionScene scene)
        {
            Host.Children.Clear();
            if (scene != null)
            {
                foreach (var sceneObj in scene.SceneObjList)
                {
                    sceneObj.AttachTo(Host);
                }
            }
        }

        /// <summary>
        /// 卸载显示
        /// </summary>
        /// <param name="scene"></param>
        public void Detach(FusionScene scene)
        {
            // Each object detaches itself first, and the Clear afterwards also removes anything
            // left on the canvas.
            if (scene != null)
            {
                foreach (var sceneObj in scene.SceneObjList)
                {
                    sceneObj.DetachFrom(Host);
                }
            }
            //moving
            Host.Children.Clear();
        }

        /// <summary>
        /// 指定交互方式
        /// </summary>
        /// <param name="interType"></param>
        public void SetInteractor(FusionInteractorMgr.InteractorType interType)
        {
            ViewerInteractors.SetCurrentInteractor(interType, Host);
        }

        /// <summary>
        ///获取点选平面
        /// </summary>
        /// <param name="planeType"></param>
        public void SetPlaneType(DicomPlanes planeType)
        {
            // Stored for point selection and mirrored in the control's plane line style.
            PlanTypeIns = planeType;
            _viewerControl.SetPlaneLineStyle(planeType);
        }

        /// <summary>
        /// 获取当前视口
        /// </summary>
        /// <returns></returns>
        public FusionViewerControl GetViewer()
        {
            return _viewerControl;
        }

        /// <summary>
        /// 更新缩放倍数信息
        /// </summary>
        public void UpdateZoomRatioInfo()
        {
            // Does nothing until a scene has been attached with Attach.
            if (ActiveScene != null)
            {

                FusionViewerControl viewer = GetViewer();
                FusionDicomInformationView infoView = viewer.GetDicomInfoView();
                FusionDicomInformationViewModel infoViewModel = infoView.DataContext as FusionDicomInformationViewModel;
                if (infoViewModel != null)
                {
                    infoViewModel.SetZoomRatio(ActiveScene);
                }
                //更新标尺的长度
                FusionRulerControlView rulerView = viewer.GetRulerControlView();
                // Without a ruler view, the information update above still stands.
                if (rulerView == null)
                    return;
                FusionRulerControlViewModel vm = rulerView.DataContext as FusionRulerControlViewModel;
                if (vm != null)
                {
                    // The ruler gets the scene scale and the scene image, from which it sets the
                    // pixel length.
                    vm.SetZoomRatio(ActiveScene.Scale);
                    vm.SetPixelLength(ActiveScene.GetSceneImage());
                }
            }
        }
        #endregion
    }
}
