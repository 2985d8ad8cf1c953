// Stand-in for the ClipperLib polygon clipper (Clipper 6 API): hands on to NuGet Clipper2.
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace ClipperLib
{
    public enum ClipType { ctIntersection }
    public enum PolyType { ptSubject, ptClip }
    public enum PolyFillType { pftEvenOdd, pftNonZero }

    public struct IntPoint
    {
        public long X;
        public long Y;
        public IntPoint(long x, long y) { X = x; Y = y; }
        /// <summary>Drops the fraction, as Clipper 6 does.</summary>
        public IntPoint(double x, double y) { X = (long)x; Y = (long)y; }
    }

    public class Clipper
    {
        private readonly Clipper64 _clipper = new Clipper64();

        public bool AddPaths(List<List<IntPoint>> paths, PolyType polyType, bool closed)
        {
            var p = ToPaths64(paths);
            if (polyType == PolyType.ptClip) _clipper.AddClip(p);
            else if (closed) _clipper.AddSubject(p);
            else _clipper.AddOpenSubject(p);
            return p.Count > 0;
        }

        /// <summary>Clipper 2 applies one fill rule to subject and clip; the subject's is used.</summary>
        public bool Execute(ClipType clipType, List<List<IntPoint>> solution,
            PolyFillType subjFillType = PolyFillType.pftEvenOdd, PolyFillType clipFillType = PolyFillType.pftEvenOdd)
        {
            var closed = new Paths64();
            var fill = subjFillType == PolyFillType.pftNonZero ? FillRule.NonZero : FillRule.EvenOdd;
            bool ok = _clipper.Execute(Clipper2Lib.ClipType.Intersection, fill, closed);
            solution.Clear();
            solution.AddRange(closed.Select(path => path.Select(pt => new IntPoint(pt.X, pt.Y)).ToList()));
            return ok;
        }

        /// <summary>Signed area; positive for the outer paths that Execute returns.</summary>
        public static double Area(List<IntPoint> poly) => Clipper2Lib.Clipper.Area(ToPath64(poly));

        private static Path64 ToPath64(List<IntPoint> path) => new Path64(path.Select(pt => new Point64(pt.X, pt.Y)));
        private static Paths64 ToPaths64(List<List<IntPoint>> paths) => new Paths64(paths.Select(ToPath64));
    }
}
