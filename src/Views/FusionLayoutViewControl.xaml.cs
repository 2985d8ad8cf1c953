/*
 * Does the same job as the standard layout control, for fusion viewers. A UniformGrid is cleared
 * and dimensioned by ResetLayout and filled in order by AddView. GetCellSize works out the size of
 * each cell, and an optional scroll bar can be shown, hidden or resized. The border brush shows
 * whether the layout is linked. Unlike the standard layout, cell size uses only the explicit
 * Width/Height and ignores the scroll bar.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ViewerControlLayout;

namespace ViewerControlLayout.Views
{
    /// <summary>
    /// FusionLayoutViewControl.xaml 的交互逻辑
    /// </summary>
    public partial class FusionLayoutViewControl : UserControl
    {
        public FusionLayoutViewControl()
        {
            InitializeComponent();
        }
        public UniformGrid uniformGrid
        {
            get { return uniformGridName; }
        }
        /// <summary>
        /// 启用滚动条
        /// </summary>
        public void EnableScrollBar()
        {
            this._scrollbar.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// 禁用滚动条
        /// </summary>
        public void DisableScrollBar()
        {
            this._scrollbar.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// 设置滚动条宽度
        /// </summary>
        /// <param name="value"></param>
        public void SetScrollBarWidth(double value)
        {
            this._scrollbar.Width = value;
        }

        /// <summary>
        /// 获取单个视图的大小
        /// </summary>
        /// <param name="row"></param>
        /// <param name="column"></param>
        /// <returns></returns>
        public Size GetCellSize(int row, int column)
        {
            // Subtracts 4 per cell and takes no account of the scroll bar. For example, Width 800
            // and 2 columns give 800/2-4 = 396. Height 600 and 3 rows give 196.
            double width = (this.Width) / column - 4;
            double height = (this.Height) / row - 4;
            return new Size(width, height);
        }
        /// <summary>
        /// 重置布局
        /// </summary>
        /// <param name="row"></param>
        /// <param name="column"></param>
        public void ResetLayout(int row, int column)
        {
            // Views are cleared first, so every fusion viewer must be added again through AddView
            // after the grid dimensions change.
            this.uniformGridName.Children.Clear();
            this.uniformGridName.Rows = row;
            this.uniformGridName.Columns = column;
        }

        /// <summary>
        /// 向Panel添加子控件
        /// </summary>
        /// <param name="viewerControl"></param>
        public void AddView(FusionViewerControl viewerControl)
        {
            this.uniformGridName.Children.Add(viewerControl);
        }

        public void SetLinkedBorder()
        {
            this.layoutViewBorder.BorderBrush = Brushes.Blue;
        }

        public void SetUnlinkedBorder()
        {
            this.layoutViewBorder.BorderBrush = Brushes.Gray;
        }
    }
}
