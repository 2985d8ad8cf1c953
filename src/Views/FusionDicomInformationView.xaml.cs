/*
 * Overlays patient and image information in four corner StackPanels. Each panel is exposed so
 * outside code can fill it directly. HideBasicInfo and ShowBasicInfo switch all four panels
 * together. They use Hidden rather than Collapsed, so each panel keeps its layout space.
 */
using System.Windows;
using System.Windows.Controls;

using ViewerControlLayout;

namespace ViewerControlLayout.Views
{
    /// <summary>
    /// FusionDicomInformationView.xaml 的交互逻辑
    /// </summary>
    public partial class FusionDicomInformationView : UserControl
    {
        public FusionDicomInformationView()
        {
            InitializeComponent();
        }

        public StackPanel LeftTopInfoPanel
        {
            get { return this.leftTopInfoPanel; }
        }

        public StackPanel RightTopInfoPanel
        {
            get { return this.rightTopInfoPanel; }
        }

        public StackPanel LeftBottomInfoPanel
        {
            get { return this.leftBottomInfoPanel; }
        }

        public StackPanel RightBottomInfoPanel
        {
            get { return this.rightBottomInfoPanel; }
        }

        public void HideBasicInfo()
        {
            this.leftTopInfoPanel.Visibility = Visibility.Hidden;
            this.rightTopInfoPanel.Visibility = Visibility.Hidden;
            this.leftBottomInfoPanel.Visibility = Visibility.Hidden;
            this.rightBottomInfoPanel.Visibility = Visibility.Hidden;
        }

        public void ShowBasicInfo()
        {
            this.leftTopInfoPanel.Visibility = Visibility.Visible;
            this.rightTopInfoPanel.Visibility = Visibility.Visible;
            this.leftBottomInfoPanel.Visibility = Visibility.Visible;
            this.rightBottomInfoPanel.Visibility = Visibility.Visible;
        }

        public void ShowOrHideInfo(bool flag)
        {
            if (flag)
            {
            }
            else
            {
            }
        }
    }
}
