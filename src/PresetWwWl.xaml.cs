using System.Windows;
using System.Windows.Controls;
using LocalizationHelper;
using LitJson;
using MinFoundRenderer;
using Microsoft.Win32;

namespace ViewerControlLayout
{
    /// <summary>
    /// PresetWwWl.xaml 的交互逻辑
    /// </summary>
    public partial class PresetWWWL : Window
    {
        public PresetWWWL()
        {
            InitializeComponent();          
        }



        /// <summary>
        /// Closes without reading the text boxes, list or combo box, so nothing is saved here.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

    }
}
