/*
 * Arranges viewer controls in a grid and sizes them. The UniformGrid is exposed directly, and
 * ResetLayout clears it and sets its row and column counts. AddView then fills the cells in the
 * order controls are added. GetCellSize is used beforehand to work out each viewer's size. A
 * scroll bar beside the grid can be shown, hidden or resized. The outer border's brush marks
 * whether the layout is linked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ViewerControlLayout
{
    /// <summary>
    /// LayoutViewControl.xaml 的交互逻辑
    /// </summary>
    public partial class LayoutViewControl : UserControl
    {
        public LayoutViewControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gives callers the grid itself, so they can read or change its children and dimensions
        /// directly.
        /// </summary>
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
        /// The width leaves room for the scroll bar and both sizes subtract 2 for the cell border.
        /// An explicit Width is used when set; otherwise (NaN) the rendered
        /// ActualWidth/ActualHeight are used. For example, ActualWidth 1020, scroll bar 20 and 2
        /// columns give (1020-20)/2-2 = 498. The division is floating point, so a row or column of
        /// 0 gives infinity rather than an exception.
        /// </summary>
        public Size GetCellSize(int row, int column)
        {
            double width = 0;
            double height = 0;
            if (double.IsNaN(this.Width))
            {
                width = (this.ActualWidth - this._scrollbar.Width) / column - 2;
                height = this.ActualHeight / row - 2;
            }
            else
            {
                width = (this.Width - this._scrollbar.Width) / column - 2;
                height = this.Height / row - 2;
            }
            return new Size(width, height);
        }
        /// <summary>
        /// 重置布局
        /// </summary>
        /// <param name="row"></param>
        /// <param name="column"></param>
        public void ResetLayout(int row, int column)
        {
            // Old views are removed first, so callers must re-add every viewer through AddView
            // after changing the grid dimensions.
            this.uniformGridName.Children.Clear();
            this.uniformGridName.Rows = row;
            this.uniformGridName.Columns = column;
        }

        /// <summary>
        /// 向Panel添加子控件
        /// </summary>
        /// <param name="viewerControl"></param>
        public void AddView(ViewerControl viewerControl)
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
