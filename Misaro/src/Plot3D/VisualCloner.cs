using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Misaro.Plot3D
{
    /// <summary>
    /// Makes printable copies of a visual that is shown on screen (the 3D viewport), so the copy
    /// can be scaled and placed on the page without touching the live view. A copy is an image of
    /// the visual rendered at print resolution; Dispose releases those images, so the copies are
    /// only valid inside the using block.
    /// </summary>
    public class VisualCloner : IDisposable
    {
        private const double Dpi = 300;

        private readonly List<Image> _clones = new List<Image>();

        /// <summary>
        /// The copy has the visual's size in device-independent units. Returns null for a visual
        /// without size.
        /// </summary>
        public FrameworkElement CloneVisual(Visual visual)
        {
            Size size = visual is FrameworkElement fe
                ? new Size(fe.ActualWidth, fe.ActualHeight)
                : VisualTreeHelper.GetDescendantBounds(visual).Size;

            if (size.IsEmpty || size.Width < 1 || size.Height < 1)
            {
                return null;
            }

            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width * Dpi / 96), (int)Math.Ceiling(size.Height * Dpi / 96),
                Dpi, Dpi, PixelFormats.Pbgra32);
            bitmap.Render(visual);

            var clone = new Image { Source = bitmap, Width = size.Width, Height = size.Height, Stretch = Stretch.Uniform };
            _clones.Add(clone);
            return clone;
        }

        public void Dispose()
        {
            foreach (var clone in _clones)
            {
                clone.Source = null;
            }
            _clones.Clear();
        }
    }
}
