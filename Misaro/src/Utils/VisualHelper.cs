using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Misaro.Utils
{
    /// <summary>
    /// Helpers for the visual tree: taking elements off their parent, stacking order, finding
    /// ancestors and forcing a layout pass.
    /// </summary>
    public static class VisualHelper
    {
        /// <summary>
        /// Takes the element off the panel, content control or decorator that holds it. Null or
        /// an element without parent is left as it is.
        /// </summary>
        public static void RemoveFromParent(UIElement element)
        {
            if (element == null)
            {
                return;
            }

            DependencyObject parent = (element as FrameworkElement)?.Parent ?? VisualTreeHelper.GetParent(element);
            if (parent is Panel panel)
            {
                panel.Children.Remove(element);
            }
            else if (parent is ContentControl contentControl)
            {
                contentControl.Content = null;
            }
            else if (parent is Decorator decorator)
            {
                decorator.Child = null;
            }
        }

        /// <summary>
        /// Puts the element above (or below) all its siblings by its Panel.ZIndex. The siblings
        /// are the children of the panel that holds the element; for a plot element that is the
        /// floor's plot layer, even when the floor itself is passed.
        /// </summary>
        public static void ChangeZOrder(this Panel parent, UIElement child, bool bringToFront)
        {
            Panel panel = VisualTreeHelper.GetParent(child) as Panel ?? parent;

            int z = bringToFront ? int.MinValue : int.MaxValue;
            bool hasSiblings = false;
            foreach (UIElement sibling in panel.Children)
            {
                if (sibling != child)
                {
                    int siblingZ = Panel.GetZIndex(sibling);
                    z = bringToFront ? Math.Max(z, siblingZ) : Math.Min(z, siblingZ);
                    hasSiblings = true;
                }
            }

            if (hasSiblings)
            {
                Panel.SetZIndex(child, bringToFront ? z + 1 : z - 1);
            }
        }

        /// <summary>
        /// The nearest ancestor of type T, or null.
        /// </summary>
        public static T FindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = GetParent(child);
            while (parent != null && !(parent is T))
            {
                parent = GetParent(parent);
            }
            return parent as T;
        }

        /// <summary>
        /// Lays the element out at the given size. With <paramref name="updateLayout"/> the whole
        /// pending layout is run too, so that sizes and positions below it are final.
        /// </summary>
        public static void UpdateUIElement(UIElement element, double width, double height, bool updateLayout)
        {
            Size size = new Size(width, height);
            element.Measure(size);
            element.Arrange(new Rect(size));
            if (updateLayout)
            {
                element.UpdateLayout();
            }
        }

        private static DependencyObject GetParent(DependencyObject child)
        {
            // Content elements (Run, Hyperlink, ...) are not in the visual tree.
            if (child is Visual || child is Visual3D)
            {
                return VisualTreeHelper.GetParent(child);
            }
            return LogicalTreeHelper.GetParent(child);
        }
    }
}
