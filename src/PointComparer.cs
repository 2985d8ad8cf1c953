/*
 * Orders Vector values by X, then by Y when the X values are equal, returning -1, 0 or 1 as
 * IComparer requires.
 */
using System.Collections.Generic;
using System.Windows;

namespace ViewerControlLayout
{
    public class PointComparer : IComparer<Vector>
    {
        public int Compare(Vector first, Vector second)
        {
            // For example (1,5) against (1,2) gives 1 from Y; a NaN X makes every test below
            // false, so the result is 0.
            if (first.X == second.X)
            {
                if (first.Y > second.Y)
                    return 1;
                else if (first.Y < second.Y)
                    return -1;
                else
                    return 0;
            }
            else
            {
                if (first.X > second.X)
                    return 1;
                else if (first.X < second.X)
                    return -1;
                else
                    return 0;
            }
        }
    }
}
