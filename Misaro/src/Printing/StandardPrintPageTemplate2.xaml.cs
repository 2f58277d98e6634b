/*
 * Sizes a WPF print page control, matching the clips of its composing container and content grid
 * to the page and content sizes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Misaro.Printing
{
    /// <summary>
    /// Interaction logic for StandardPrintPageTemplate2.xaml
    /// </summary>
    public partial class StandardPrintPageTemplate2 : UserControl
    {
        public StandardPrintPageTemplate2()
        {
            InitializeComponent();
        }

        public void SetSize(Size size)
        {
            this.Width = size.Width;
            this.Height = size.Height;

            // Only an existing RectangleGeometry clip is resized; a null container or other clip
            // type is left unchanged.
            if(ComposingContainer?.Clip is RectangleGeometry rectGeom)
            {
                rectGeom.Rect = new Rect { Width = size.Width, Height = size.Height };
            }
        }
        public void SetContentSize(Size size)
        {
            // Each call replaces the clip with one anchored at the origin, hiding content beyond
            // the given size.
            ContentGrid.Clip = new RectangleGeometry(new Rect { Location = new Point(), Width = size.Width, Height = size.Height });
        }
    }
}
