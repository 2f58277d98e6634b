namespace BelmeVan.Core
{
    using System;
    using System.Collections.Generic;
    using System.Windows;

    /// <summary>
    /// Round-trips points as culture-invariant text, by default "x;y" and lists "x;y,x;y", e.g.
    /// (1.5,2) gives "1.5;2".
    /// </summary>
    public class SxConverter
    {
        #region Constants
        public const string VALUE_SEPARATOR = ";";
        public const string VALUE_PAIR_SEPARATOR = ",";
        #endregion

        #region PublicMethods
        /**
         * Converts a point as .NET data object to a string with invariant formatting.
         */
        public static String PointToString(Point p)
        {
            return PointToString(p, VALUE_SEPARATOR);
        }

        /**
         * Converts a point given as string with invariant formatting to a point as .NET data object.
         */
        public static Point StringToPoint(String s)
        {
            return StringToPoint(s, VALUE_SEPARATOR[0]);
        }

        /**
        * Converts a point given as string with invariant formatting to a point as .NET data object.
        */
        public static Point StringToPoint(String s, char valueSeperator)
        {
            // Anything other than exactly two parts, including an empty string, yields (0,0)
            // instead of an error; unparsable numbers in a two-part string still throw.
            String[] split = s.Split(new char[] { valueSeperator });
            if (split.Length == 2)
            {
                return new Point(Double.Parse(split[0], System.Globalization.CultureInfo.InvariantCulture), Double.Parse(split[1], System.Globalization.CultureInfo.InvariantCulture));
            }
            return new Point();
        }

        /**
        * Converts a point as .NET data object to a string with invariant formatting.
        */
        public static String PointToString(Point p, string valueSeperator)
        {
            return String.Format("{0}{1}{2}", SxNumber.ToInvariantString(p.X), valueSeperator, SxNumber.ToInvariantString(p.Y));
        }

        /**
        * Converts a list of points to string with invariant decimal format.
        * Points are separated by , in the form x;y,x;y,x;y,x;y.
        */
        public static String PointsToString(List<Point> points)
        {
            return PointsToString(points, VALUE_PAIR_SEPARATOR, VALUE_SEPARATOR);
        }

        /**
         * Converts a list of points to string with invariant decimal format.
         * Points are separated by pointPairSeparator
         * and the onedimensional x and y values are separated by valueSeperator
        */
        public static String PointsToString(List<Point> points, string pointPairSeparator, string valueSeperator)
        {
            // An empty list gives an empty string.
            string points_s = "";
            for (int i = 0; i < points.Count; ++i)
            {
                points_s += String.Format("{0}{1}{2}{3}",
                    (i == 0) ? "" : pointPairSeparator,
                    SxNumber.ToInvariantString(points[i].X), valueSeperator,
                    SxNumber.ToInvariantString(points[i].Y));
            }
            return points_s;
        }

        /**
        * Converts a string with invariant formatted decimals to a list of points.
        * Points are separated by ,
        * e.g. x;y,x;y,x;y,x;y
        */
        public static List<Point> StringToPoints(String s)
        {
            List<Point> list = new List<Point>();
            // An empty input gives one (0,0) point, not an empty list.
            foreach (string s2 in s.Split(new char[] { VALUE_PAIR_SEPARATOR[0] }))
            {
                list.Add(StringToPoint(s2));
            }
            return list;
        }

        /**
         * Converts a string with invariant formatted decimals to a list of points.
         * Points are separated by pointPairSeparator
         * and the onedimensional x and y values are separated by valueSeperator
        */
        public static List<Point> StringToPoints(String s, char pointPairSeparator, char valueSeperator)
        {
            List<Point> list = new List<Point>();
            foreach (string s2 in s.Split(new char[] { pointPairSeparator }))
            {
                list.Add(StringToPoint(s2, valueSeperator));
            }
            return list;
        }
        #endregion
    }
}
