/*
 * Helpers for searching WPF trees: a lazy depth-first walk that yields descendants of a type,
 * upward searches for the nearest ancestor of a type in the visual or logical tree, and a
 * recoloring helper built on the walk.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ViewerControlLayout
{
    public static class VisualUtilities
    {
        /// <summary>
        /// Lazy, depth-first pre-order: each matching child is yielded before its own descendants,
        /// matches nested inside matches are yielded too, and a null root yields nothing.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject depObj)
          where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;  // returns your object
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;  // returns child of your object
                    }
                }
            }
        }
        /// <summary>
        /// The starting element itself is never tested; the nearest ancestor of type T is returned,
        /// or null once the tree root is passed.
        /// </summary>
        public static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);
            if (parentObject == null) return null;
            T parent = parentObject as T;
            if (parent != null)
                return parent;
            else
                return FindVisualParent<T>(parentObject);
        }
        /// <summary>
        /// Same upward search over the logical tree, which can differ from the visual one.
        /// </summary>
        public static T FindLogicParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parentObject = LogicalTreeHelper.GetParent(child);
            if (parentObject == null) return null;
            T parent = parentObject as T;
            if (parent != null)
                return parent;
            else
                return FindLogicParent<T>(parentObject);
        }
        /// <summary>
        /// Gives every match the same stroke, so true turns all of them green and false resets all
        /// to black.
        /// </summary>
        public static void SelectAll<T>(DependencyObject dp, bool selectAll) where T : DependencyObject
        {
            var matches = FindVisualChildren<T>(dp);
            if (matches != null)
            {
                foreach (var match in matches)
                {
                    // Each match must contain a Rectangle in its visual tree, or rectangle is null and
                    // setting Stroke throws. Selected items are green and the rest black.
                    var rectangle = FindVisualChildren<Rectangle>(match).FirstOrDefault();
                    rectangle.Stroke = selectAll ? Brushes.Green : Brushes.Black;
                }
            }
        }

    }
}
