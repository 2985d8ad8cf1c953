/*
 * Hosts a fusion image view made of a drawing canvas, a grid of corner-information and ruler
 * views, a 3D plane indicator with colored center and space lines, a plain slider, and a fusion
 * ratio slider added in code. Only the Size constructor sizes the canvas and creates the fusion
 * slider, so the slider behavior and the ratio callback depend on using it. Ratio changes reported
 * by the fusion slider are forwarded through two events. Ratios pushed in from outside through
 * OnFusionViewRatioChangedCallback are applied with forwarding switched off. Other methods recolor
 * the indicator lines, set corner-text visibility and orientation letters per plane, and update
 * window width and level values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using FusionSubstrate.Fuser;
using MelveVanRenderer;
namespace ViewerControlLayout.Views
{
    /// <summary>
    /// FusionViewerControl.xaml 的交互逻辑
    /// </summary>
    public partial class FusionViewerControl : UserControl
    {
        /// <summary>
        /// Created only by InitFusionViewSlider and stays null after the parameterless constructor.
        /// </summary>
        private FusionSlider gFusionViewSlider = null;
        /// <summary>
        /// Opacity shown while the pointer is over the fusion slider; otherwise the slider is fully
        /// transparent.
        /// </summary>
        private double gDefaultOpacity = 0.7;
        private double gCurrentFusionRatio = 0.5;
        public delegate void DelegateRatioUpdated(object sender, double pRatio);

        public event DelegateRatioUpdated OnFusionViewRatioUpdated = null;
        public event DelegateRatioUpdated OnFusionViewDeltaRatioUpdated = null;

        /// <summary>
        /// Cleared only while OnFusionViewRatioChangedCallback runs, so ratio notifications raised
        /// during an outside update are not passed on to subscribers.
        /// </summary>
        private bool gIsOutputNeeded = true;

        public FusionViewerControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 画布容器，用于可视化交互场景下绘制辅助信息
        /// </summary>
        public Canvas DrawingAreaCanvas => DrawingArea;

        public FusionViewerControl(Size viewport)
        {
            InitializeComponent();
            // The control is 3 units wider and taller than the viewport, while the drawing canvas
            // matches the viewport exactly.
            Width = viewport.Width + 3;
            Height = viewport.Height + 3;
            DrawingArea.Width = viewport.Width;
            DrawingArea.Height = viewport.Height;
            //初始化融合视图滑块
            InitFusionViewSlider(mainGrid);
        }

        public bool ContainsCornerInfoView()
        {
            // True when the grid holds any child at all, not specifically a
            // FusionDicomInformationView.
            return cornerAndRulerGrid.Children.Count >= 1;
        }
        public FusionDicomInformationView GetDicomInfoView()
        {
            return
                cornerAndRulerGrid.Children.OfType<FusionDicomInformationView>().
                    FirstOrDefault();
        }

        public FusionRulerControlView GetRulerControlView()
        {
            return
                cornerAndRulerGrid.Children.OfType<FusionRulerControlView>().
                    FirstOrDefault();
        }

        public void ShowCornerAndRuler()
        {
            cornerAndRulerGrid.Visibility = Visibility.Visible;
        }

        public void HideCornerAndRuler()
        {
            cornerAndRulerGrid.Visibility = Visibility.Collapsed;
        }

        public void ClearCornerAddRuler()
        {
            cornerAndRulerGrid.Children.Clear();
        }
        //设置高亮效果
        public void HighLightItem(bool isHighLightItem)
        {
            // mainBorder marks the active item, while HighLightSeries uses the control's own
            // BorderBrush, so both highlights can show at once.
            if (isHighLightItem)
            {
                mainBorder.BorderBrush = Brushes.Red;
            }
            else
            {
                mainBorder.BorderBrush = Brushes.Gray;
            }
        }
        //设置高亮效果
        public void HighLightSeries(bool isHighLightSeries)
        {
            if (isHighLightSeries)
            {
                this.BorderBrush = Brushes.Orange;
            }
            else
            {
                this.BorderBrush = Brushes.Transparent;
            }
        }       

        /// <summary>
        /// 获得平面指示器
        /// </summary>
        /// <returns></returns>
        public Viewport3D GetViewPort3D()
        {
            return viewport3D1;
        }
        public void EnableViewport3D()
        {
            viewport3D1.Visibility = Visibility.Visible;
        }
        public void DisableViewport3D()
        {
            viewport3D1.Visibility = Visibility.Collapsed;
        }

        //获取横纵平面箭头
        public List<Line> GetCenterLines()
        {
            // Builds a new list on each call with the horizontal line first; SetPlaneLineStyle
            // relies on First being horCenterLine and Last being verCenterLine.
            return new List<Line>() { horCenterLine, verCenterLine };
        }
        //获取空间指示线
        public List<Line> GetSpaceLines()
        {
            return new List<Line>() { spaceLine1, spaceLine2, spaceLine3, spaceLine4 };
        }

        //设置平面指示器
        public void SetPlaneLineStyle(DicomPlanes planeType)
        {
            var centerLines = GetCenterLines();
            var spaceLines = GetSpaceLines();
            // The first two space lines share a color with the horizontal center line, and the
            // last two share one with the vertical line. Sagittal uses green and blue, Coronal red
            // and blue, and Transverse red and green; any other plane, Axial included, leaves all
            // strokes unchanged.
            if (planeType == DicomPlanes.Sagittal)
            {
                foreach (var spaceLine in spaceLines)
                {
                    if (spaceLines.IndexOf(spaceLine) < 2)
                    {
                        spaceLine.Stroke = centerLines.First().Stroke = Brushes.Green;
                    }
                    else
                    {
                        spaceLine.Stroke = centerLines.Last().Stroke = Brushes.Blue;
                    }
                }
            }

            if (planeType == DicomPlanes.Coronal)
            {
                foreach (var spaceLine in spaceLines)
                {
                    if (spaceLines.IndexOf(spaceLine) < 2)
                    {
                        spaceLine.Stroke = centerLines.First().Stroke = Brushes.Red;
                    }
                    else
                    {
                        spaceLine.Stroke = centerLines.Last().Stroke = Brushes.Blue;
                    }
                }
            }

            if (planeType == DicomPlanes.Transverse)
            {
                foreach (var spaceLine in spaceLines)
                {
                    if (spaceLines.IndexOf(spaceLine) < 2)
                    {
                        spaceLine.Stroke = centerLines.First().Stroke = Brushes.Red;
                    }
                    else
                    {
                        spaceLine.Stroke = centerLines.Last().Stroke = Brushes.Green;
                    }
                }
            }
        }

        public void ResetDicomInfoStyle(DicomPlanes planeType)
        {
            // Every MTextBlock inside the control is made non-hit-testable, and the block named
            // instcanceNumber is always hidden; for Axial the sliceValue, sliceThickness and
            // reconFOV blocks are hidden too.
            var textBlocks = VisualUtilities.FindVisualChildren<MTextBlock>(this);
            foreach (var textBlock in textBlocks)
            {
                if (textBlock.Name == "instcanceNumber")
                {
                    textBlock.Visibility = Visibility.Hidden;
                }
                textBlock.IsHitTestVisible = false;
                if (planeType == DicomPlanes.Axial)
                {
                    if ((textBlock.Name == "sliceValue" || textBlock.Name == "sliceThickness") || (textBlock.Name == "reconFOV"))
                    {
                        textBlock.Visibility = Visibility.Hidden;
                    }
                }
            }
            var vm = GetDicomInfoView()?.DataContext as ViewModels.FusionDicomInformationViewModel;
            // The text-block changes above still apply when no corner view or view model is found;
            // only the orientation letters are skipped.
            if (vm == null) return;
            // Axial and Coronal get the same letters, and a plane without a case keeps its
            // previous letters.
            switch (planeType)
            { //病人 位置 A/P/R/L S/I/Feet/Head
                case DicomPlanes.Axial:
                    vm.LeftPosition = "R";
                    vm.BottomPosition = "F";
                    break;
                case DicomPlanes.Sagittal:
                    vm.LeftPosition = "R";
                    vm.BottomPosition = "P";
                    break;
                case DicomPlanes.Coronal:
                    vm.LeftPosition = "R";
                    vm.BottomPosition = "F";
                    break;
                case DicomPlanes.Transverse:
                    vm.LeftPosition = "A";
                    vm.BottomPosition = "F";
                    break;
            }
        }

        //更新显示窗宽窗位参数
        public void UpdateWWWL(double ww, double wl)
        {
            if (ContainsCornerInfoView())
            {
                FusionDicomInformationView pDicomInfoView = GetDicomInfoView();
                ViewModels.FusionDicomInformationViewModel cornerInfoViewModel
                    = pDicomInfoView.DataContext as ViewModels.FusionDicomInformationViewModel;
                if (cornerInfoViewModel != null)
                {
                    // The int casts drop the fraction toward zero, so a level of 39.8 shows as 39
                    // and -12.6 as -12.
                    cornerInfoViewModel.TextWLValue = (int)wl;
                    cornerInfoViewModel.TextWWValue = (int)ww;
                }
            }
        }

        public Slider GetSlider()
        {
            return slider;
        }
        public void EnableSlider()
        {
            slider.Visibility = Visibility.Visible;
        }
        public void DisableSlider()
        {
            slider.Visibility = Visibility.Collapsed;
        }

        private void InitFusionViewSlider(Grid pParent)
        {
            // Starts invisible and 4 units wide at the right edge of the parent grid, at ratio 0.5
            // over a 0 to 100 range; ZIndex 1001 puts it above grid children that have a lower
            // ZIndex.
            gFusionViewSlider = new FusionSlider(false, 0, 100);
            gFusionViewSlider.Opacity = 0;
            gFusionViewSlider.SetRange(0, 100);
            gFusionViewSlider.SetRatio(gCurrentFusionRatio);
            gFusionViewSlider.HorizontalAlignment = HorizontalAlignment.Right;
            gFusionViewSlider.VerticalAlignment = VerticalAlignment.Stretch;
            gFusionViewSlider.MinWidth = 4;
            gFusionViewSlider.MaxWidth = 20;
            gFusionViewSlider.Width = gFusionViewSlider.MinWidth;
            gFusionViewSlider.MouseEnter += OnFusionViewSliderOnMouseEnter;
            gFusionViewSlider.MouseLeave += OnFusionViewSliderOnMouseLeave;
            gFusionViewSlider.AddRatioChangedHandler(OnFusionViewRatioChanged);
            gFusionViewSlider.AddDeltaRatioChangedHandler(OnFusionViewDeltaRatioChanged);
            gFusionViewSlider.Background = new SolidColorBrush(Color.FromArgb(0xFF,0x35,0x35,0x35));
            pParent.Children.Add(gFusionViewSlider);
            Panel.SetZIndex(gFusionViewSlider, 1001);
        }

        private void OnFusionViewSliderOnMouseEnter(object sender, System.Windows.Input.MouseEventArgs mouseEventArgs)
        {
            var pSlider = sender as FusionSlider;
            if (pSlider != null)
            {
                // Hovering shows the slider at 0.7 opacity and widens it from 4 to 20 units, and
                // leaving restores both values.
                pSlider.Opacity = gDefaultOpacity;
                pSlider.Width = pSlider.MaxWidth;
            }
        }

        private void OnFusionViewSliderOnMouseLeave(object sender, System.Windows.Input.MouseEventArgs mouseEventArgs)
        {
            var pSlider = sender as FusionSlider;
            if (pSlider != null)
            {
                pSlider.Opacity = 0;
                pSlider.Width = pSlider.MinWidth;
            }
        }

        private void OnFusionViewRatioChanged(double pRatio)
        {
            // The null-conditional invoke does nothing when there are no subscribers.
            if (gIsOutputNeeded)
            {
                OnFusionViewRatioUpdated?.Invoke(this, pRatio);
            }
        }
        private void OnFusionViewDeltaRatioChanged(double pDelta)
        {
            if (gIsOutputNeeded)
            {
                OnFusionViewDeltaRatioUpdated?.Invoke(this, pDelta);
            }
        }

        public void OnFusionViewRatioChangedCallback(double pRatio)
        {
            // Suppresses forwarding around SetRatio so an outside update does not come back out
            // through OnFusionViewRatioUpdated or the delta event; this requires the slider
            // created by the Size constructor.
            gIsOutputNeeded = false;
            gFusionViewSlider.SetRatio(pRatio);
            gIsOutputNeeded = true;
        }
    }
}
