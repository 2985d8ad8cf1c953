/*
 * Supplies an extension that treats any double whose magnitude is below 1e-10 as zero.
 */
namespace ViewerControlLayout
{
    using System;

    public static class Extensions
    {
        private const double Epsilon = 0.0000000001;

        public static bool IsZero(this double d)
        {
            return Math.Abs(d) < Epsilon;
        }
    }
}
