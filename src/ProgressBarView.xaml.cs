/*
 * Shows a progress window that the user can cancel with Escape. Escape raises CancelEvent for any
 * subscribers and then closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace ViewerControlLayout
{
    /// <summary>
    /// ProgressBarView.xaml 的交互逻辑
    /// </summary>
    public partial class ProgressBarView : Window
    {
        public  delegate void MyCancelDelegate();
        public event MyCancelDelegate CancelEvent;

        public ProgressBarView()
        {
            InitializeComponent();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Other keys are ignored; subscribers are notified before Close, while the window is
            // still open.
            if (e.Key == Key.Escape)
            {
                if (CancelEvent != null)
                    CancelEvent();
                this.Close();
            }
        }
    }
}
