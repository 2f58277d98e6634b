using System.Windows;

namespace Misaro.Utils
{
    /// <summary>
    /// Distances on the plan.
    /// </summary>
    public static class MeasureHelper
    {
        /// <summary>
        /// The shortest (straight) distance between the two points.
        /// </summary>
        public static double minimumDistanceBetweenPoints(Point p1, Point p2)
        {
            return (p2 - p1).Length;
        }
    }
}
