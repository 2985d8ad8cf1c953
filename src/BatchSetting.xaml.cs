using System.Windows;
using ViewerControlLayout.ViewModels;

namespace ViewerControlLayout
{
    /// <summary>
    /// Batch save dialog for BatchSettingViewModel: series number and comment, and for a rotating
    /// batch the angle step and image count.
    /// </summary>
    public partial class BatchSetting : Window
    {
        public BatchSetting()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hands the text box that lost focus to the view model, which clamps its text.
        /// </summary>
        private void Text_LostFocus(object sender, RoutedEventArgs e)
        {
            (DataContext as BatchSettingViewModel)?.TextLostFocusCommand.Execute(sender);
        }
    }
}
