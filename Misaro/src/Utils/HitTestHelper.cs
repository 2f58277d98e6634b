using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Misaro.Plot;

namespace Misaro.Utils
{
    /// <summary>
    /// Hit tests on a floor or layer with a point or an area. Area tests can collect the elements
    /// of given types (e.g. plot elements) whose parts lie in the area.
    /// </summary>
    public static class HitTestHelper
    {
        /// <summary>
        /// The hits of the last HitTest call, topmost first.
        /// </summary>
        public static List<DependencyObject> HitTestVisuals { get; private set; } = new List<DependencyObject>();

        /// <summary>
        /// Collects the visuals hit by the area into <see cref="HitTestVisuals"/>, topmost first.
        /// With <paramref name="firstHitOnly"/> only the topmost one is taken.
        /// </summary>
        /// <returns>The number of hits.</returns>
        public static int HitTest(Visual reference, Geometry geometry, bool firstHitOnly)
        {
            var hits = new List<DependencyObject>();
            VisualTreeHelper.HitTest(reference, null, result =>
            {
                hits.Add(result.VisualHit);
                return firstHitOnly ? HitTestResultBehavior.Stop : HitTestResultBehavior.Continue;
            }, new GeometryHitTestParameters(geometry));

            HitTestVisuals = hits;
            return hits.Count;
        }

        /// <summary>
        /// Collects the elements of the given types that the area touches into
        /// <see cref="HitTestVisuals"/>.
        /// </summary>
        /// <returns>The number of elements found.</returns>
        public static int HitTest(Visual reference, Geometry geometry, Type[] types)
        {
            HitTestVisuals = HitTestWithResults(reference, geometry, types);
            return HitTestVisuals.Count;
        }

        /// <summary>
        /// The elements of the given types (or derived types) that the area touches, each once,
        /// topmost first. A hit on a part of an element counts for the element.
        /// </summary>
        public static List<DependencyObject> HitTestWithResults(Visual reference, Geometry geometry, Type[] types)
        {
            var hits = new List<DependencyObject>();
            VisualTreeHelper.HitTest(reference, null, result =>
            {
                DependencyObject element = FindSelfOrAncestor(result.VisualHit, reference, types);
                if (element != null && !hits.Contains(element))
                {
                    hits.Add(element);
                }
                return HitTestResultBehavior.Continue;
            }, new GeometryHitTestParameters(geometry));

            return hits;
        }

        /// <summary>
        /// How the area lies towards the first visual of the given type that it touches, e.g.
        /// <see cref="IntersectionDetail.FullyContains"/> when the area lies wholly inside a floor.
        /// <see cref="IntersectionDetail.Empty"/> when no such visual is touched.
        /// </summary>
        public static IntersectionDetail HitTestAndGetDetail(Visual reference, Geometry geometry, Type type)
        {
            IntersectionDetail detail = IntersectionDetail.Empty;
            VisualTreeHelper.HitTest(reference, null, result =>
            {
                if (type.IsInstanceOfType(result.VisualHit))
                {
                    detail = ((GeometryHitTestResult)result).IntersectionDetail;
                    return HitTestResultBehavior.Stop;
                }
                return HitTestResultBehavior.Continue;
            }, new GeometryHitTestParameters(geometry));

            return detail;
        }

        /// <summary>
        /// True when a plot element lies under the point.
        /// </summary>
        public static bool HitTestElementUnderPoint(Visual reference, Point point)
        {
            bool hasHit = false;
            Type[] types = { typeof(PlotElement) };
            VisualTreeHelper.HitTest(reference, null, result =>
            {
                if (FindSelfOrAncestor(result.VisualHit, reference, types) != null)
                {
                    hasHit = true;
                    return HitTestResultBehavior.Stop;
                }
                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(point));

            return hasHit;
        }

        /// <summary>
        /// Walks up from the hit visual to the reference and returns the first of the given types.
        /// </summary>
        private static DependencyObject FindSelfOrAncestor(DependencyObject hit, Visual reference, Type[] types)
        {
            DependencyObject current = hit;
            while (current != null)
            {
                if (types.Any(t => t.IsInstanceOfType(current)))
                {
                    return current;
                }
                if (current == reference)
                {
                    break;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }
    }
}
