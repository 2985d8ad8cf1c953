/*
 * Creates a threshold object when the left button is pressed on a view, except on MPR views of the
 * fusion layout view model; the other handlers are empty. The scene comes from the view model's
 * layout manager or from the sender's Tag. The threshold is created and attached at the hit point,
 * and its last corner handle captures the mouse while drawing. It is then tied to the DICOM data
 * of the scene's first image and marked anatomical when that image is CT. Finally the threshold
 * slider is popped up and docked.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ViewerControlLayout.ROIModels;
using ViewerControlLayout.ViewModels;

namespace ViewerControlLayout.Interactors
{
    public class FusionThresholdInteractor: FusionInteractor
    {
        public override void WorkSpace_MouseWheel(object sender, MouseWheelEventArgs e)
        {
        }

        public override void WorkSpace_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        public override void WorkSpace_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is Canvas || e.OriginalSource is Image)
            {
                var canvas = sender as Canvas;
                FusionScene scene = null;

                //观察者模式需要获取底层正在鼠标左键绘制的scene；点击视图的MouseLeftButton时，其interactor还未挂上Mouse事件，只能拿到scene用于锚点配准功能
                if (GetVM(sender) != null)
                {
                    scene = GetVM(sender).ViewerLayoutMgr.GetScene(canvas);
                }
                else  
                {
                    var mapPanel = sender as FrameworkElement;
                    scene = mapPanel.Tag as FusionScene;
                }

                if (scene != null)
                {
                    #region 联动界面的MPR不做下面的限制操作，覆盖率界面的MPR不允许操作threshold

                    LayoutViewControlFusionViewModel viewModel = GetVM(sender) as LayoutViewControlFusionViewModel;
                    if (viewModel != null)
                    {
                        // The scene's position in SceneCollection is used as the index into
                        // LayoutInfoList, so both lists must stay in the same order; a view whose
                        // Item2 is MPR returns before anything is created.
                        var index = viewModel.ViewerSceneMgr.SceneCollection.IndexOf(scene);
                        if (viewModel.LayoutInfoList[index].Item2.Equals(FusionSubstrate.Models.ImagingType.MPR)) return;
                    }
                    #endregion

                    var hitPoint = scene.GetHitPoint(e.GetPosition(canvas));
                    scene.CreateSceneObj<FusionSceneThreshold>(new Vector(hitPoint.X, hitPoint.Y)).AttachTo(canvas);

                    var thr = scene.SceneObjList.Last() as FusionSceneThreshold;
                    if(thr != null && thr.IsDrawing)
                    {
                        var handle = thr.Visuals.LastOrDefault(v => v.VisualElement is EllipseCorner);
                        if (handle != null)
                        {
                            (handle.VisualElement as EllipseCorner).CaptureMouse();
                        }
                    }

                    var firstImg = (scene.SceneObjList.OfType<FusionSceneImg>()).FirstOrDefault();

                    if(firstImg != null)
                    {
                        thr.RelatedDcmInfo = new FusionSubstrate.Fuser.DicomFuserInfo(firstImg.DicomDataSet);
                        // The modality test ignores case, so ct and CT both make the threshold
                        // anatomical; with no image in the scene, RelatedDcmInfo and IsAnatomical
                        // are left untouched.
                        if (FusionSubstrate.Fuser.DicomFuserInfo.GetDcmModality(firstImg.DicomDataSet).Equals(FusionSubstrate.Fuser.DicomFuserInfo.CT_MODALITY, StringComparison.OrdinalIgnoreCase))
                            thr.IsAnatomical = true;
                        else
                            thr.IsAnatomical = false;
                    }


                    thr.PoppingThresholdSlider(5000);
                    thr.DockThresholdSlider();
                }
            }
        }

        public override void WorkSpace_MouseMove(object sender, MouseEventArgs e)
        {
        }
    }
}
