/*
 * Returns an unnormalized vector perpendicular to v, or the zero vector when both components are
 * below 0.001.
 */
using System;
using System.Windows;

namespace BelmeVan.Utils
{
    public class VectorHelper
    {
        public static Vector GetOrthogonalVector(Vector v)
        {
            if (Math.Abs(v.X) < 0.001 && Math.Abs(v.Y) < 0.001)
            {
                return new Vector(0, 0);
            }

            if (Math.Abs(v.Y) < 0.001)
            {
                return new Vector(-v.Y / v.X, 1);
            }

            // For example, (3, 4) gives (1, -0.75), and the dot product is 3 - 3 = 0.
            return new Vector(1, -v.X / v.Y);
        }
    }
}
