using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Shapes;

namespace Misaro.Utils
{
    /// <summary>
    /// Plane geometry for the plan: line intersections, path lengths, polygon centres and the
    /// fitting of one size into or around another.
    /// </summary>
    public static class GeometryHelper
    {
        /// <summary>
        /// Intersection of the line through (x1,y1)-(x2,y2) with the line through (x3,y3)-(x4,y4).
        /// Both lines are taken as endless. Parallel lines give NaN or infinite coordinates.
        /// </summary>
        public static Point GetLineIntersection(double x1, double y1, double x2, double y2, double x3, double y3, double x4, double y4)
        {
            double d = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
            double a = x1 * y2 - y1 * x2;
            double b = x3 * y4 - y3 * x4;

            return new Point((a * (x3 - x4) - (x1 - x2) * b) / d, (a * (y3 - y4) - (y1 - y2) * b) / d);
        }

        /// <summary>
        /// Sum of the segment lengths of the open path through the vertices.
        /// </summary>
        public static double GetPathLength(IList<Point> vertices)
        {
            double length = 0;
            for (int i = 1; i < vertices.Count; i++)
            {
                length += (vertices[i] - vertices[i - 1]).Length;
            }
            return length;
        }

        public static Point GetPolygonCenterOfMass(Polygon polygon)
        {
            return GetPolygonCenterOfMass(polygon.Points);
        }

        /// <summary>
        /// Centroid of the closed polygon through the vertices. A polygon without area (a line, a
        /// point) gives the mean of its vertices.
        /// </summary>
        public static Point GetPolygonCenterOfMass(IList<Point> vertices)
        {
            double area = 0, cx = 0, cy = 0;
            int n = vertices.Count;
            for (int i = 0; i < n; i++)
            {
                Point p0 = vertices[i];
                Point p1 = vertices[(i + 1) % n];
                double cross = p0.X * p1.Y - p1.X * p0.Y;
                area += cross;
                cx += (p0.X + p1.X) * cross;
                cy += (p0.Y + p1.Y) * cross;
            }

            if (Math.Abs(area) < double.Epsilon)
            {
                Point mean = new Point();
                foreach (Point p in vertices)
                {
                    mean.X += p.X / n;
                    mean.Y += p.Y / n;
                }
                return mean;
            }

            // area holds twice the signed area, so the centroid divides by 3 * area.
            return new Point(cx / (3 * area), cy / (3 * area));
        }

        /// <summary>
        /// True when both values have the same sign; zero only matches zero.
        /// </summary>
        public static bool IsSameSign(double a, double b)
        {
            return Math.Sign(a) == Math.Sign(b);
        }

        /// <summary>
        /// The smallest size with the proportions of <paramref name="shape"/> that holds
        /// <paramref name="content"/>.
        /// </summary>
        public static Size SizeAround(Size shape, Size content)
        {
            double scale = Math.Max(content.Width / shape.Width, content.Height / shape.Height);
            return new Size(shape.Width * scale, shape.Height * scale);
        }

        /// <summary>
        /// The largest size with the proportions of <paramref name="shape"/> that fits into
        /// <paramref name="area"/>.
        /// </summary>
        public static Size SizeInto(Size shape, Size area)
        {
            double scale = Math.Min(area.Width / shape.Width, area.Height / shape.Height);
            return new Size(shape.Width * scale, shape.Height * scale);
        }
    }
}
