using System.Windows;
using System.Windows.Controls;
using LocalizationHelper;
using LitJson;
using MelveVanRenderer;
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

        /// <summary>
        /// Hands the selected preset to the view model, which loads it into the edit fields.
        /// </summary>
        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (DataContext as WWWLViewModel)?.SelectionChangeCommand.Execute(ListView.SelectedItem);
        }

        /// <summary>
        /// Hands the width or level box that lost focus to the view model, which clamps its text.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            (DataContext as WWWLViewModel)?.TextLostFocusCommand.Execute(sender);
        }

    }
}
