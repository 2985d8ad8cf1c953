/*
 * Extension checks on a mouse event, each true only for an exact combination of left, middle and
 * right button states. Because every check tests all three buttons, holding left and middle
 * together makes every check false.
 */
namespace ViewerControlLayout
{
    using System.Windows.Input;

    public static class MouseStateHelper
    {
        public static bool IsRightButtonPressed(this MouseEventArgs e)
        {
            return e.LeftButton == MouseButtonState.Released && e.MiddleButton == MouseButtonState.Released &&
                   e.RightButton == MouseButtonState.Pressed;
        }

        public static bool IsMiddleButtonPressed(this MouseEventArgs e)
        {
            return e.LeftButton == MouseButtonState.Released && e.MiddleButton == MouseButtonState.Pressed &&
                   e.RightButton == MouseButtonState.Released;
        }

        public static bool IsLeftButtonPressed(this MouseEventArgs e)
        {
            return e.LeftButton == MouseButtonState.Pressed && e.MiddleButton == MouseButtonState.Released &&
                   e.RightButton == MouseButtonState.Released;
        }

        /// <summary>
        /// Matches only when left and right are both down and middle is up; pressing just one of
        /// them does not count.
        /// </summary>
        public static bool IsLeftAndRightButtonPressed(this MouseEventArgs e)
        {
            return e.LeftButton == MouseButtonState.Pressed && e.MiddleButton == MouseButtonState.Released &&
                   e.RightButton == MouseButtonState.Pressed;
        }
    }
}
