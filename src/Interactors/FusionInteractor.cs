using System.Windows;
using System.Windows.Input;
using ViewerControlLayout.ViewModels;
using ViewerControlLayout.Views;

namespace ViewerControlLayout.Interactors
{
    /// <summary>
    /// A mouse tool of a fusion cell. FusionInteractorMgr hooks the handlers of the current tool
    /// to the cell canvas's mouse events, so sender is that canvas.
    /// </summary>
    public abstract class FusionInteractor
    {
        public abstract void WorkSpace_MouseLeftButtonDown(object sender, MouseButtonEventArgs e);

        public abstract void WorkSpace_MouseLeftButtonUp(object sender, MouseButtonEventArgs e);

        public abstract void WorkSpace_MouseMove(object sender, MouseEventArgs e);

        public abstract void WorkSpace_MouseWheel(object sender, MouseWheelEventArgs e);

        /// <summary>
        /// Any button press; tools that cancel on the middle button override it.
        /// </summary>
        public virtual void WorkSpace_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// The view model of the layout whose cell holds the canvas: the layout view's
        /// DataContext. Null when the canvas is not in a fusion layout.
        /// </summary>
        protected FusionLayoutViewControlViewModel GetVM(object sender)
        {
            var element = sender as DependencyObject;
            var layoutView = element == null ? null : VisualUtilities.FindVisualParent<FusionLayoutViewControl>(element);
            return layoutView?.DataContext as FusionLayoutViewControlViewModel;
        }
    }
}
