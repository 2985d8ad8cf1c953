/*
 * Declares a text-editing window whose behaviour lives entirely in its XAML; the code-behind only
 * loads it.
 */
using System.Windows;
using System.Windows.Controls;

namespace ViewerControlLayout
{
    /// <summary>
    /// TextEditWindow.xaml 的交互逻辑
    /// </summary>
    public partial class TextEditWindow : Window
    {
        public TextEditWindow()
        {
            InitializeComponent();
        }
    }
}
