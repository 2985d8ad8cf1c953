/*
 * Code-behind for a WPF user control that adds no logic and only loads its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace ViewerControlLayout.Views
{
    /// <summary>
    /// FusionRulerControlView.xaml 的交互逻辑
    /// </summary>
    public partial class FusionRulerControlView : UserControl
    {
        public FusionRulerControlView()
        {
            // Builds the markup's element tree; named elements stay null until this call runs.
            InitializeComponent();
        }
    }
}
