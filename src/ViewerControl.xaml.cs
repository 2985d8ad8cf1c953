/*
 * Holds one image viewport. It exposes its XAML parts to outside code: drawing canvases, the scale
 * transform, a 3D viewport, the slice slider, a scroll bar and the plane-position lines. Callers
 * fetch these parts and draw on them. The control itself only switches overlay visibility, border
 * highlight, label fonts and line colours. SetPlaneLineStyle depends on GetCenterLines and
 * GetSpaceLines returning their lines in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Melvevan.WS.Service;
using Melvevan.WS.Model;
using MelveVanRenderer;

namespace ViewerControlLayout
{
    /// <summary>
    /// ViewerControl.xaml 的交互逻辑
    /// </summary>
    public partial class ViewerControl : UserControl
    {
        public ViewerControl()
        {
            InitializeComponent();
        }

        public Canvas DrawingAreaCanvas
        {
            get { return this.DrawingArea; }
        }

        public Canvas SpineLineCanvas
        {
            get { return this.spineLineCanvas; }
        }

        public ScaleTransform AreaScaleTransform
        {
            get { return this.STF; }
        }

        /// <summary>
        /// Sizes the control to the given viewport and shrinks the drawing area inside it. For
        /// example, a 512x512 viewport gives a 492x509 drawing area. The parameterless constructor
        /// leaves sizing to the layout.
        /// </summary>
        public ViewerControl(Size viewport)
        {
            InitializeComponent();
            this.Width = viewport.Width;
            this.Height = viewport.Height;
            this.DrawingArea.Width = viewport.Width - 20;
            this.DrawingArea.Height = viewport.Height - 3;
        }

        public void ClearCornerAddRuler()
        {
            this.cornerAndRulerGrid.Children.Clear();
        }

        public void ShowOrHideOrientation(bool isShow)
        {
            // Hidden rather than Collapsed, so the orientation overlay keeps its layout space
            // while invisible.
            cornerAndRulerGrid.Visibility = isShow ? Visibility.Visible : Visibility.Hidden;
        }

        public void ShowOrHideSliceThicknessLabel(bool isShow)
        {
            this.SliceThicknessLabel.Visibility = isShow ? Visibility.Visible : Visibility.Collapsed;
        }

        public void ShowOrHideSliceModeLabel(bool isShow)
        {
            this.SliceModeLabel.Visibility = isShow ? Visibility.Visible : Visibility.Collapsed;
        }

        public void ShowOrHideModeLabel(bool isShow)
        {
            this.ModeLabel.Visibility = isShow ? Visibility.Visible : Visibility.Collapsed;
        }

        public void HighLightItem(bool isHighLightItem)
        {
            // Both highlight methods write the same border brush, so the later call wins. Passing
            // false resets the border to gray and clears either highlight.
            this.mainBorder.BorderBrush = isHighLightItem ? Brushes.Red : Brushes.Gray;
        }

        public void HighLightSeries(bool isHighLightSeries)
        {
            this.mainBorder.BorderBrush = isHighLightSeries ? Brushes.Orange : Brushes.Gray;
        }

        public Viewport3D GetViewPort3D()
        {
            return this.viewport3D1;
        }

        public void ShowOrHideViewport3D(bool isShow)
        {
            // Hidden keeps the 3D viewport's layout slot reserved while it is not shown.
            this.viewport3D1.Visibility = (isShow) ? Visibility.Visible : Visibility.Hidden;
        }

        public List<Line> GetCenterLines()
        {
            // A new list is built on each call, horizontal line first and vertical second.
            // SetPlaneLineStyle uses First for the horizontal line and Last for the vertical.
            List<Line> lines = new List<Line>
            {
                this.horCenterLine,
                this.verCenterLine
            };
            return lines;
        }

        public void ShowOrHideCenterLines()
        {
            // Each line is flipped on its own: Collapsed becomes Visible, and any other state
            // (Visible or Hidden) becomes Collapsed.
            this.horCenterLine.Visibility = this.horCenterLine.Visibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
            this.verCenterLine.Visibility = this.verCenterLine.Visibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
        }

        public void ShowOrHideCenterLines(bool isShow)
        {
            this.horCenterLine.Visibility = isShow ? Visibility.Visible : Visibility.Collapsed;
            this.verCenterLine.Visibility = isShow ? Visibility.Visible : Visibility.Collapsed;
        }

        public List<Line> GetSpaceLines()
        {
            // Indices 0-1 and 2-3 form the two line pairs that SetPlaneLineStyle colours
            // separately.
            List<Line> lines = new List<Line>()
            {
                spaceLine1, spaceLine2, spaceLine3, spaceLine4
            };
            return lines;
        }

        /// <summary>
        /// 设置视图平面位置线的颜色
        /// </summary>
        /// <param name="planeType"></param>
        public void SetPlaneLineStyle(DicomPlanes planeType)
        {
            List<Line> centerLines = GetCenterLines();
            List<Line> spaceLines = GetSpaceLines();
            if (planeType == DicomPlanes.Axial)
            {
                foreach (Line line in spaceLines)
                {
                    if (spaceLines.IndexOf(line) < 2)
                        line.Stroke = centerLines.First().Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#407BD5"));
                    else
                        line.Stroke = centerLines.Last().Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E73BE5"));
                }

            }
            if (planeType == DicomPlanes.Coronal)
            {
                foreach (Line line in spaceLines)
                {
                    if (spaceLines.IndexOf(line) < 2)
                        line.Stroke = centerLines.First().Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1EFE46"));
                    else
                        line.Stroke = centerLines.Last().Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E73BE5"));
                }
            }
            if (planeType == DicomPlanes.Sagittal)
            {
                foreach (Line line in spaceLines)
                {
                    if (spaceLines.IndexOf(line) < 2)
                        line.Stroke = centerLines.First().Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1EFE46"));
                    else
                        line.Stroke = centerLines.Last().Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#407BD5"));
                }
            }
        }

        /// <summary>
        /// Copies font size and family from the given text block. It places the labels below it
        /// with a top margin of Height + FontSize/2, or FontSize*2 for the slice-mode label so that
        /// it sits lower. For example, Height 20 and FontSize 12 give 26 and 44.
        /// </summary>
        public void SetSliceLabelInfo(MTextBlock textBlock)
        {
            this.ModeLabel.FontSize = textBlock.FontSize;
            this.ModeLabel.FontFamily = textBlock.FontFamily;
            this.ModeLabel.Margin = new Thickness(0, textBlock.Height + textBlock.FontSize / 2, 5, 0);

            this.SliceThicknessLabel.FontSize = textBlock.FontSize;
            this.SliceThicknessLabel.FontFamily = textBlock.FontFamily;
            this.SliceThicknessLabel.Margin = new Thickness(0, textBlock.Height + textBlock.FontSize / 2, 5, 0);

            this.SliceModeLabel.FontSize = textBlock.FontSize;
            this.SliceModeLabel.FontFamily = textBlock.FontFamily;
            this.SliceModeLabel.Margin = new Thickness(0, textBlock.Height + textBlock.FontSize * 2, 5, 0);
        }

        public Slider GetSlider()
        {
            return this.slider;
        }

        public void EnableSlider()
        {
            // Hides or shows the panel that contains the slider; the slider's own value and range
            // are not touched.
            this.sliderStackPanel.Visibility = System.Windows.Visibility.Visible;
        }

        public void DisableSlider()
        {
            // Hidden keeps the slider panel's space, so the drawing area does not shift.
            this.sliderStackPanel.Visibility = System.Windows.Visibility.Hidden;
        }


        public System.Windows.Controls.Primitives.ScrollBar GetScrMPR()
        {
            return this.ScrMPR;
        }
    }
}
