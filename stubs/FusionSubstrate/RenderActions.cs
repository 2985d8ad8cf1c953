// Plain stand-in for the FusionSubstrate fusion engine's render actions (FusionSubstrate.Fuser.RenderActions):
// the 3x3 rotation matrix the view model accumulates for the volume cell, with product and inverse.
namespace FusionSubstrate.Fuser.RenderActions
{
    /// <summary>A 3x3 float matrix, row by row; the parameterless form is the identity.</summary>
    public class Matrix3F32
    {
        public readonly float[] M;

        public Matrix3F32() : this(1, 0, 0, 0, 1, 0, 0, 0, 1) { }

        public Matrix3F32(float m11, float m12, float m13, float m21, float m22, float m23, float m31, float m32, float m33)
        {
            M = new[] { m11, m12, m13, m21, m22, m23, m31, m32, m33 };
        }

        public float this[int row, int col] => M[row * 3 + col];
    }

    public static class MatrixOperation
    {
        /// <summary>
        /// The rotation b followed by a: the product b * a, for row vectors (v * M) as WPF's
        /// matrices and a Transform3DGroup with the children b, a.
        /// </summary>
        public static Matrix3F32 Multiply(Matrix3F32 a, Matrix3F32 b)
        {
            var r = new float[9];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    r[i * 3 + j] = b[i, 0] * a[0, j] + b[i, 1] * a[1, j] + b[i, 2] * a[2, j];
            return new Matrix3F32(r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7], r[8]);
        }

        /// <summary>The inverse by cofactors; a singular matrix gives the identity.</summary>
        public static Matrix3F32 Inverse(Matrix3F32 m)
        {
            float C(int r, int c) => m[(r + 1) % 3, (c + 1) % 3] * m[(r + 2) % 3, (c + 2) % 3] - m[(r + 1) % 3, (c + 2) % 3] * m[(r + 2) % 3, (c + 1) % 3];
            float det = m[0, 0] * C(0, 0) + m[0, 1] * C(0, 1) + m[0, 2] * C(0, 2);
            if (System.Math.Abs(det) < 1e-12f) return new Matrix3F32();
            // inverse[i, j] = cofactor[j, i] / det
            return new Matrix3F32(C(0, 0) / det, C(1, 0) / det, C(2, 0) / det, C(0, 1) / det, C(1, 1) / det, C(2, 1) / det, C(0, 2) / det, C(1, 2) / det, C(2, 2) / det);
        }
    }
}
