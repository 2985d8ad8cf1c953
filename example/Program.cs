using System;
using System.Windows;

namespace ViewerControlLayout.Example
{
    public static class Program
    {
        /// <summary>
        /// ViewerControlLayout.Example &lt;anatomical folder&gt; &lt;PT folder&gt; [&lt;3D folder&gt;]; the 3D viewer
        /// shows the anatomical folder when no third folder is given.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            var app = new Application();
            if (args.Length < 2)
            {
                MessageBox.Show("Arguments: <anatomical folder> <PT folder> [<3D folder>]", "ViewerControlLayout example");
                return;
            }
            app.Run(new MainWindow(args[0], args[1], args.Length > 2 ? args[2] : args[0]));
        }
    }
}
