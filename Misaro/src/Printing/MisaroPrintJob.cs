using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Misaro.Printing
{
    /// <summary>
    /// Collects pages and visuals for one print run. Pages are hosted in a minimized window so they
    /// are laid out and can be rendered.
    /// </summary>
    public class MisaroPrintJob
    {
        #region Constructors

        public MisaroPrintJob(PrintPageProperties props)
        {
            Visuals = new List<Visual>();
            PrintProperties = props;
            Pages = new List<StandardPrintPageTemplate2>();

            // We need to create a minimized window without child elements that cannot be rendered without window displayed.
            Win = new Window()
            {
                Owner = WindowMain.Instance,
                Width = props.PageSize.Width,
                Height = props.PageSize.Height,
                Background = Brushes.White,
                WindowState = System.Windows.WindowState.Minimized,
                Content = new Grid()
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top
                },
            };
        }
        #endregion

        #region Properties

        public PrintPageProperties PrintProperties { get; }

        public List<Visual> Visuals { get; }

        public bool UsePrintStyles { get; set; }

        // Use this window to initialize each new page template and visuals to an
        // offscreen window so visual headers, such as lines and images are not
        // shown, and not captured during render.
        public Window Win { get; set; }

        // Doing this allows you to access a grid independent of the property type
        // e.g. as Window.Content, or as UserControl.Content.
        public Grid ContentPanel => Win.Content as Grid;

        public List<StandardPrintPageTemplate2> Pages { get; }

        #endregion

        #region Methods

        public void AddVisuals(IEnumerable<Grid> visuals)
        {
            // These grids are only added to Visuals and are not hosted in Win, so Visuals can hold
            // more items than Pages.
            Visuals.AddRange(visuals);
        }

        public void AddPage(StandardPrintPageTemplate2 page)
        {
            Pages.Add(page);
            // The page must be placed in the window's grid before printing, so that it has been
            // through layout when it is rendered.
            ContentPanel.Children.Add(page);

            // We print the printable container, not the entire page itself.
            // This allows us to place elements in a page that can be cut off.
            Visuals.Add(page.PrintableContainer);
        }

        #endregion
    }
}
