namespace ViewerControlLayout
{
    using System;
    using System.Windows;
    using System.Windows.Shapes;

    public static class VectorHelper
    {
        /// <summary>
        /// Measures how far the mouse is from the infinite line through previewLine. It then shifts
        /// previewLine by that distance along moveDir and returns where the shifted segment crosses
        /// lineToInteract. moveDir must be unit length for the shift to equal that distance. When
        /// nothing crosses, (0,0) is returned.
        /// </summary>
        public static Vector GetCrossPoint(Line lineToInteract, Line previewLine, Point currentMousePoint, Vector moveDir)
        {
            Vector mousePoint = (currentMousePoint - new Point(0, 0));
            Vector p1 = new Vector(previewLine.X1, previewLine.Y1);
            Vector p2 = new Vector(previewLine.X2, previewLine.Y2);
            // A zero-length previewLine leaves d1 as NaN.
            Vector d1 = p2 - p1; d1.Normalize();
            Vector l = p2 - mousePoint;
            // This is Pythagoras: l·d1 is the part of l along the line, and the rest is
            // perpendicular. For l=(3,4) and d1=(1,0), dis = sqrt(25-9) = 4. dis is never
            // negative, so only moveDir sets which side the line moves to.
            double dis = Math.Sqrt(l.LengthSquared - (l * d1) * (l * d1));

            Vector p3 = new Vector(lineToInteract.X1, lineToInteract.Y1);
            Vector p4 = new Vector(lineToInteract.X2, lineToInteract.Y2);

            Vector intersection = new Vector(0, 0);
            VectorHelper.LineSegmentsIntersect(p1 + dis * moveDir, p2 + dis * moveDir, p3, p4, out intersection, false);
            return intersection;
        }

        /// <summary>
        /// The segments are p + t*r and q + u*s. t and u must both lie in [0,1], so touching at an
        /// endpoint counts as a hit. A collinear overlap returns true but leaves intersection at
        /// (0,0).
        /// </summary>
        public static Boolean LineSegmentsIntersect(Vector p, Vector p2, Vector q, Vector q2,
        out Vector intersection, bool considerCollinearOverlapAsIntersect = false)
        {

            intersection = new Vector();

            var r = p2 - p;
            var s = q2 - q;

            var rxs = Vector.CrossProduct(r, s);
            var qpxr = Vector.CrossProduct(q - p, r);

            // IsZero uses a 1e-10 tolerance, so nearly parallel segments are treated as parallel.
            if (rxs.IsZero() && qpxr.IsZero())
            {
                //  1. If r × s = 0 and (q − p) × r = 0, then the two lines are collinear.
                if (considerCollinearOverlapAsIntersect)
                {
                    // 2. If either  0 ≤ (q − p) · r ≤ r · r or 0 ≤ (p − q) · s ≤ s · s
                    // then the two lines are overlapping,

                    if ((0 <= (q - p) * r && (q - p) * r <= r * r) || (0 <= (p - q) * s && (p - q) * s <= s * s))
                        return true;
                    //3. If neither 0 ≤ (q − p) · r ≤ r · r nor 0 ≤ (p − q) · s ≤ s · s
                    //then the two lines are collinear but disjoint.

                    //No need to implement this expression, as it follows from the expression above.
                }

                return false;
            }

            if (rxs.IsZero() && !qpxr.IsZero())
                // 4. If r × s = 0 and (q − p) × r ≠ 0, then the two lines are parallel and non-intersecting.
                return false;

            // t = (q - p) × s / (r × s)
            var t = Vector.CrossProduct(q - p, s) / rxs;

            // u = (q - p) × r / (r × s)

            var u = Vector.CrossProduct(q - p, r) / rxs;

            if (!rxs.IsZero() && (0 <= t && t <= 1) && (0 <= u && u <= 1))
            {
                // We can calculate the intersection point using either t or u.
                intersection = p + t * r;
                return true;
            }
            // 6. Otherwise, the two line segments are not parallel but do not intersect.
            return false;

        }

        /// <summary>
        /// Point version of LineSegmentsIntersect, with the same rules and results.
        /// </summary>
        public static bool TryGetLineSegmentIntersection(Point p, Point p2, Point q, Point q2,
out Point intersection, bool considerCollinearOverlapAsIntersect = false)
        {
            intersection = new Point();

            var r = p2 - p;
            var s = q2 - q;

            var rxs = Vector.CrossProduct(r, s);
            var qpxr = Vector.CrossProduct(q - p, r);

            if (rxs.IsZero() && qpxr.IsZero())
            {
                //  1. If r × s = 0 and (q − p) × r = 0, then the two lines are collinear.
                if (considerCollinearOverlapAsIntersect)
                {
                    // 2. If either  0 ≤ (q − p) · r ≤ r · r or 0 ≤ (p − q) · s ≤ s · s
                    // then the two lines are overlapping,

                    if ((0 <= (q - p) * r && (q - p) * r <= r * r) || (0 <= (p - q) * s && (p - q) * s <= s * s))
                        return true;
                    //3. If neither 0 ≤ (q − p) · r ≤ r · r nor 0 ≤ (p − q) · s ≤ s · s
                    //then the two lines are collinear but disjoint.

                    //No need to implement this expression, as it follows from the expression above.
                }

                return false;
            }

            if (rxs.IsZero() && !qpxr.IsZero())
                // 4. If r × s = 0 and (q − p) × r ≠ 0, then the two lines are parallel and non-intersecting.
                return false;

            // t = (q - p) × s / (r × s)
            var t = Vector.CrossProduct(q - p, s) / rxs;

            // u = (q - p) × r / (r × s)

            var u = Vector.CrossProduct(q - p, r) / rxs;

            if (!rxs.IsZero() && (0 <= t && t <= 1) && (0 <= u && u <= 1))
            {
                // We can calculate the intersection point using either t or u.
                intersection = p + t * r;
                return true;
            }
            // 6. Otherwise, the two line segments are not parallel but do not intersect.
            return false;
        }

        /// <summary>
        /// Points are near when they are strictly less than 6.5 units apart.
        /// </summary>
        public static bool IsNear(Point p1, Point p2)
        {
            Vector dir = p1 - p2;
            if (dir.Length < 6.5) return true;
            return false;
        }

        /// <summary>
        /// Returns the angle in degrees, 0 to 180, between p1-&gt;p2 and p1-&gt;p3, because d2
        /// works out to p3 - p1. pr is twice the signed triangle area and sets the sign. For
        /// example, p1=(0,0), p2=(1,0), p3=(0,1) gives pr=1 and a result of +90.
        /// </summary>
        public static double GetSignedAngle(Vector p1, Vector p2, Vector p3)
        {
            double pr = p1.X * p2.Y + p2.X * p3.Y + p3.X * p1.Y - p1.Y * p2.X - p2.Y * p3.X - p3.Y * p1.X;
            Vector d1 = p2 - p1;    // 当前位子 - 旧位子 方向
            Vector d2 = p3 - p2 + d1;
            // A zero vector stays (0,0) instead of becoming NaN. A dot product with it is 0,
            // giving 90 degrees.
            if (d2.Length != 0)
            {
                d2.Normalize();
            }

            if (d1.Length != 0)
            {
                d1.Normalize();
            }

            var cos = d2 * d1;
            // Rounding can push the dot product just past 1 or -1, and Acos would then return NaN.
            if (cos > 1)
            {
                cos = 1;
            }
            if (cos < -1)
            {
                cos = -1;
            }

            var angle = Math.Acos(cos) * 180.0 / Math.PI;
            return pr < 0 ? -angle : angle;
        }

        /// <summary>
        /// The mouse hits a line when its perpendicular distance from the crossing point's line is
        /// under 4. centerLine2 is checked last, so it wins when both lines are within range. Being
        /// near any endpoint means Rotate, and this takes priority over being near the crossing
        /// (Locate). Any other hit means Move.
        /// </summary>
        public static CrossStatus CheckCenterLineStatus(Point mousePoint, Line centerLine1, Line centerLine2, out Line hitLine)
        {
            CrossStatus state = CrossStatus.Normal;
            hitLine = null;
            Point intersection = new Point();
            Point p1 = new Point(centerLine1.X1, centerLine1.Y1);
            Point p2 = new Point(centerLine1.X2, centerLine1.Y2);
            Point p3 = new Point(centerLine2.X1, centerLine2.Y1);
            Point p4 = new Point(centerLine2.X2, centerLine2.Y2);
           VectorHelper.TryGetLineSegmentIntersection(p1, p2, p3, p4, out intersection, false);
            var l1l2mouse = mousePoint - intersection;
            var l1dir = p1 - p2;
            l1dir.Normalize();
            var l2dir = p3 - p4;
            l2dir.Normalize();
            var dis1 = l1l2mouse * l1dir;
            var dis2 = l1l2mouse * l2dir;

            var eps = 4;

            // This is Pythagoras again: the full distance squared minus the along-line part
            // squared leaves the perpendicular distance squared.
            if (Math.Abs(Math.Sqrt(l1l2mouse.LengthSquared - dis1 * dis1)) < eps)
            {
                hitLine = centerLine1;
            }
            if (Math.Abs(Math.Sqrt(l1l2mouse.LengthSquared - dis2 * dis2)) < eps)
            {
                hitLine = centerLine2;
            }
            if (hitLine != null)
            {
                if (VectorHelper.IsNear(p1, mousePoint) || VectorHelper.IsNear(p2, mousePoint) || VectorHelper.IsNear(p3, mousePoint) || VectorHelper.IsNear(p4, mousePoint))
                    state = CrossStatus.Rotate;
                else if (VectorHelper.IsNear(intersection, mousePoint))
                {
                    state = CrossStatus.Locate;
                }
                else
                {
                    state = CrossStatus.Move;
                }
            }
            else
            {
                state = CrossStatus.Normal;
            }
            return state;
        }
    }
}
