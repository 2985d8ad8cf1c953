/*
 * Declares the window-width and window-level settings window; all content and bindings come from
 * its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using ViewerControlLayout;
using LocalizationHelper;

namespace ViewerControlLayout
{
    /// <summary>
    /// WWWLSettings.xaml 的交互逻辑
    /// </summary>
    public partial class WWWLSettings : Window
    {
        public WWWLSettings()
        {
            InitializeComponent();            
        }        
    }
}
