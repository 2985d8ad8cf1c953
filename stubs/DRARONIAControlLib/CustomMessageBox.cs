// Stand-in for DRARONIAControlLib's styled message box: hands on to System.Windows.MessageBox.
using System.Windows;

namespace DRARONIAControlLib.DRARONIAMessageBox.Views
{
    public class CustomMessageBox
    {
        public MessageBoxResult ShowMessageBox(Window owner, string text, string caption, MessageBoxButton button, MessageBoxImage image) =>
            owner == null ? MessageBox.Show(text, caption, button, image) : MessageBox.Show(owner, text, caption, button, image);
    }
}
