using System.Windows;
using ViewerControlLayout.ViewModels;

namespace ViewerControlLayout.Example
{
    /// <summary>
    /// The 3D viewer on the third folder.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly ViewControl3DViewModel _viewer3D;

        public MainWindow(string anatomicalFolder, string ptFolder, string folder3D)
        {
            InitializeComponent();
            // Lays out its volume cell and three plane cells itself.
            _viewer3D = new ViewControl3DViewModel(View3D, Dispatcher);

            Loaded += (sender, e) => _viewer3D.Display(folder3D);
        }
    }
}
